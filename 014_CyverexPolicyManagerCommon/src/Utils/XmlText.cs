using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Utils
{
    /// <summary>
    /// The XML text form of this library's serialized settings and values: read with no DTD and no resolver, written as
    /// indented UTF-16 text with its declaration.
    /// </summary>
    public static class XmlText
    {
        public static T FromXml<T>(XmlSerializer serializer, string strXml) where T : class
        {
            using (XmlTextReader reader = new XmlTextReader(new StringReader(strXml)))
            {
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                return serializer.Deserialize(reader) as T;
            }
        }

        public static string ToXml(XmlSerializer serializer, object value)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-16""?>");
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.Unicode,
                OmitXmlDeclaration = true
            };
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                serializer.Serialize(writer, value);
            }
            return sb.ToString();
        }
    }
}

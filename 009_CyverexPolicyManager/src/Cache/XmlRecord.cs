using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager
{
    /// <summary>The XML form of the records the cache table keeps in its Data1 column (as PmExtension writes and reads its own).</summary>
    internal static class XmlRecord
    {
        public static string ToXml<T>(T obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static T FromXml<T>(string strXml) where T : class
        {
            using (XmlTextReader reader = new XmlTextReader(new StringReader(strXml)))
            {
                reader.DtdProcessing = DtdProcessing.Prohibit;
                return new XmlSerializer(typeof(T)).Deserialize(reader) as T;
            }
        }
    }
}

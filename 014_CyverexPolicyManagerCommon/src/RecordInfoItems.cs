/*
 * Wraps a list of RecordInfoItem entries under a RecordInfoItems root and converts it to and from
 * a UTF-16 XML string with one shared XmlSerializer. Text written by ToXml is read back by
 * FromXml.
 */
using System.Xml.Serialization;
using System;
using System.Collections.Generic;
using System.Text;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [XmlRoot(ElementName = nameof(RecordInfoItems))]
    public class RecordInfoItems
    {
        /// <summary>
        /// Each entry is written as a repeated RecordInfoItem child element directly under the
        /// root, with no wrapping list element.
        /// </summary>
        [XmlElement(nameof(RecordInfoItem))]
        public List<RecordInfoItem> Children { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(RecordInfoItems));

        public static RecordInfoItems FromXml(string strXml)
        {
            using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(strXml)))
            {
                // A null resolver keeps the reader from fetching any external DTD or entity that
                // the input names.
                reader.XmlResolver = null;
                RecordInfoItems srq = _serializer.Deserialize(reader) as RecordInfoItems;
                return srq;
            }
        }

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-16""?>");
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.Unicode,
                OmitXmlDeclaration = true
            };
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(sb, settings))
            {
                _serializer.Serialize(writer, this);
            }
            string strRes = sb.ToString();
            return strRes;
        }
    }
}

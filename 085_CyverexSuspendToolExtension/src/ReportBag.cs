/*
 * Wraps a report string and its type for XML storage. ToXML turns a bag into an element with a
 * type attribute and text content, and FromXml reads one back; both use one shared XmlSerializer.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension {

    [Serializable]
    [XmlRoot("ReportBag")]
    public class ReportBag {
        private static XmlSerializer _serializer = new XmlSerializer(typeof(ReportBag));

        [XmlAttribute("type")]
        public string ReportType {
            get;
            set;
        }

        [XmlText]
        public string Data
        {
            get;
            set;
        }

        public ReportBag(){}

        public string ToXML() {
            var sb = new StringBuilder();
            // The declaration is written by hand and the writer's own is omitted, because a writer
            // over a StringBuilder would otherwise declare utf-16.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var xws = new XmlWriterSettings
                  {
                      Indent = false,
                      Encoding = Encoding.UTF8,
                      OmitXmlDeclaration = true
                  };
            using (XmlWriter xw = XmlWriter.Create(sb, xws)) {
                _serializer.Serialize(xw, this);
            }

            return sb.ToString();
        }

        public static ReportBag FromXml(string strXml) {
            using (var stringReader = new StringReader(strXml))
            using (var reader = new XmlTextReader(stringReader)) {
                // With no resolver, external resources are not fetched while parsing.
                reader.XmlResolver = null;
                return _serializer.Deserialize(reader) as ReportBag;
            }
        }
    }

}

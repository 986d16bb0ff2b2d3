/*
 * Turns a list of domain records into XML text and back, using one shared XmlSerializer. ToXml
 * writes its own UTF-8 declaration line and then the indented body. FromXml reads the text back
 * with DTD processing prohibited and no external resolver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.CommonSuspendTransfer
{
    [Serializable]
    public class DomainToScMapClass
    {
        /// <summary>
        /// Building an XmlSerializer is costly, so it is created once per type and reused by both
        /// methods.
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(DomainToScMapClass));

        public List<DomainToScMapClassRecord> DomainToScMapClassRecords { get; set; }

        public static string ToXml(DomainToScMapClass obj)
        {
            var output = new StringBuilder();
            // A writer over a StringBuilder would declare utf-16, so the writer's declaration is
            // switched off and a UTF-8 one is written by hand.
            output.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

            var settings =
                new XmlWriterSettings()
                {
                    Indent = true,
                    Encoding = Encoding.UTF8,
                    OmitXmlDeclaration = true,
                };

            using (var write = XmlWriter.Create(output, settings))
            {
                _serializer.Serialize(write, obj);
            }

            return output.ToString();
        }

        public static DomainToScMapClass FromXml(string xml)
        {
            // Malformed text or an unexpected root element makes Deserialize throw an
            // InvalidOperationException.
            using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                return (DomainToScMapClass)_serializer.Deserialize(reader);
            }
        }
    }
}

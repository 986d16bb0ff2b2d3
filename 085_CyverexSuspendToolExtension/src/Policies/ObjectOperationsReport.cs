using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Cyverex.SuspendTool.Extension.Core;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// The record of one suspend or undo of one object: who ran it and when, and each policy's
    /// ObjectOperation. Stored on the object and in data files, and read back by the undo.
    /// </summary>
    [Serializable]
    [XmlRoot("ObjectOperationsReport")]
    public class ObjectOperationsReport
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ObjectOperationsReport));

        [XmlAttribute("type")]
        public ReportType ReportType { get; set; }

        [XmlAttribute("date")]
        public DateTime Date { get; set; }

        public string Initiator { get; set; }

        /// <summary>
        /// The object's distinguished name.
        /// </summary>
        public string ObjectName { get; set; }

        /// <summary>
        /// The object's own name (its RDN value), used in file names and messages.
        /// </summary>
        public string ObjectShortName { get; set; }

        public string ObjectClass { get; set; }

        [XmlArray("Operations")]
        [XmlArrayItem("Operation")]
        public List<ObjectOperation> Operations { get; set; } = new List<ObjectOperation>();

        public string ToXML()
        {
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8, OmitXmlDeclaration = true };
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                Serializer.Serialize(writer, this);
            }

            return sb.ToString();
        }

        public static ObjectOperationsReport FromXml(string xml)
        {
            using (var reader = new XmlTextReader(new StringReader(xml)) { XmlResolver = null })
            {
                return (ObjectOperationsReport)Serializer.Deserialize(reader);
            }
        }
    }
}

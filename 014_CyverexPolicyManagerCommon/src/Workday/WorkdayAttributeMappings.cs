using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Workday
{
    /// <summary>
    /// The Workday attribute mappings setting (the console's mapping form writes it as XML): each Workday field
    /// with the alias it is known by and the XPath that reads it from a worker record.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "WorkdayAttributeMappings")]
    public class WorkdayAttributeMappingsRootNode
    {
        [XmlElement("Mapping")]
        public List<WorkdayAttributeMappingData> Mappings { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(WorkdayAttributeMappingsRootNode));

        public static WorkdayAttributeMappingsRootNode FromXml(string strXml)
        {
            using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(strXml)))
            {
                reader.XmlResolver = null;
                return _serializer.Deserialize(reader) as WorkdayAttributeMappingsRootNode;
            }
        }

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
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
            return sb.ToString();
        }
    }

    /// <summary>One mapping: a Workday field, its alias and the XPath of its value.</summary>
    [Serializable]
    public class WorkdayAttributeMappingData
    {
        [XmlAttribute("Id")]
        public Guid Id { get; set; }

        [XmlAttribute("FieldName")]
        public string FieldName { get; set; }

        [XmlAttribute("Alias")]
        public string Alias { get; set; }

        [XmlAttribute("XPath")]
        public string XPath { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Common.Utils;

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
            return XmlText.FromXml<WorkdayAttributeMappingsRootNode>(_serializer, strXml);
        }

        public string ToXml()
        {
            return XmlText.ToXml(_serializer, this);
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

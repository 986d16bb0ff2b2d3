using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Common.Utils;

namespace Cyverex.PolicyManager.Common.CrossServiceSearch
{
    /// <summary>
    /// The cross-service search forest mapping (a rule variable's value, written by the console's forest mapping
    /// control, read by the service): the forests searched and, for each, its global catalog, credentials and the web
    /// portal and web query that serve it.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "ForestMappingList")]
    public class ForestMappingItemList
    {
        [XmlElement("ForestMappingItem")]
        public List<ForestMappingItem> Items { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(ForestMappingItemList));

        public static ForestMappingItemList FromXml(string strXml)
        {
            return XmlText.FromXml<ForestMappingItemList>(_serializer, strXml);
        }

        public string ToXml()
        {
            return XmlText.ToXml(_serializer, this);
        }
    }

    /// <summary>A mapped forest: its global catalog, the web portal and web query serving it, and its credentials (the protected Credentials XML).</summary>
    [Serializable]
    public class ForestMappingItem
    {
        [XmlAttribute("Forest")]
        public string Forest { get; set; }

        [XmlAttribute("GC")]
        public string GC { get; set; }

        [XmlAttribute("WebPortalUrl")]
        public string WebPortalUrl { get; set; }

        [XmlAttribute("WebQueryId")]
        public string WebQueryId { get; set; }

        [XmlElement("Credentials")]
        public string Credentials { get; set; }
    }
}

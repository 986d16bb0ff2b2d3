using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Domains
{
    /// <summary>
    /// The result of the managed domains check (the AD extension's settings check keeps it as XML in the cache
    /// record ADCheckSettingsLastData): for each domain and forest, the controller or global catalog tried and
    /// the alternative one, and the error each gave.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "ManagedDomainsTestInfo")]
    public class ManagedDomainsTestInfo
    {
        [XmlElement("Domain")]
        public List<ErrorInfo> Domains { get; set; }

        [XmlElement("Forest")]
        public List<ErrorInfo> Forests { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(ManagedDomainsTestInfo));

        public static ManagedDomainsTestInfo FromXml(string strXml)
        {
            using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(strXml)))
            {
                reader.XmlResolver = null;
                return _serializer.Deserialize(reader) as ManagedDomainsTestInfo;
            }
        }
    }

    /// <summary>The check of one domain or forest: the servers tried and the error of each (empty when it answered).</summary>
    [Serializable]
    public class ErrorInfo
    {
        [XmlAttribute("DomainOrForest")]
        public string DomainOrForest { get; set; }

        [XmlAttribute("DcOrGC")]
        public string DcOrGC { get; set; }

        [XmlAttribute("DcOrGCError")]
        public string DcOrGCError { get; set; }

        [XmlAttribute("AltDcOrGC")]
        public string AltDcOrGC { get; set; }

        [XmlAttribute("AltDcOrGCError")]
        public string AltDcOrGCError { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// A licence quota rule's form value (FormLicenseQuota) as the service reads and writes it: the same XML as the
    /// console's licence quota form writes (RootNode, Enabled, NotificationContacts, a Node per licence).
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "RootNode")]
    public class ConfigFileLicenseQuotaRootNodeSer
    {
        [XmlAttribute("Enabled")]
        public bool Enabled { get; set; }

        [XmlElement("NotificationContacts")]
        public string NotificationContacts { get; set; }

        [XmlElement("LicenseManagers")]
        public string LicenseManagers { get; set; }

        [XmlElement("Node")]
        public List<ConfigFileLicenseQuotaNodeSer> Children { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(ConfigFileLicenseQuotaRootNodeSer));

        public static ConfigFileLicenseQuotaRootNodeSer FromXml(string strXml)
        {
            return XmlRecord.FromXml<ConfigFileLicenseQuotaRootNodeSer>(strXml);
        }

        public string ToXml()
        {
            System.Text.StringBuilder str = new System.Text.StringBuilder();
            str.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings()
            {
                Indent = true,
                Encoding = System.Text.Encoding.Unicode,
                OmitXmlDeclaration = true
            };
            using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(str, settings))
            {
                _serializer.Serialize(xmlWriter, this);
            }
            return str.ToString();
        }
    }

    /// <summary>One licence (SKU) of a licence quota rule's form: its quota, price, enforcement and error message.</summary>
    [Serializable]
    public class ConfigFileLicenseQuotaNodeSer
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Enabled")]
        public bool Enabled { get; set; }

        [XmlAttribute("EnforceMode")]
        public LicenseEnforcementQuotaModeEnum EnforceMode { get; set; }

        [XmlAttribute("Error")]
        public string ErrorMessage { get; set; }

        [XmlAttribute("Quota")]
        public int Quota { get; set; }

        [XmlAttribute("Price")]
        public decimal Price { get; set; }

        [XmlAttribute("Tag")]
        public string Tag { get; set; }
    }
}

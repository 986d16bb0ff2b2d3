using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Text;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Common.Interfaces;

namespace Cyverex.PolicyManager.Common.Domains
{
    /// <summary>
    /// The managed domains and forests setting (the console's managed domains form writes it, the service reads it
    /// as XML): the forests and the domains the product manages, each with its controllers and credentials.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "ManagedDomains")]
    public class ManagedDomainsRootNode
    {
        [XmlElement("Forest")]
        public List<ManagedForest> Forests { get; set; }

        [XmlElement("Domain")]
        public List<ManagedDomain> Domains { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(ManagedDomainsRootNode));

        public static ManagedDomainsRootNode FromXml(string strXml)
        {
            using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(strXml)))
            {
                reader.XmlResolver = null;
                return _serializer.Deserialize(reader) as ManagedDomainsRootNode;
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
            return sb.ToString();
        }
    }

    /// <summary>A managed domain: its forest and parent, its controllers, whether it is the default or left out, and its credentials (stored protected in Credential; Credentials is the decrypted form at run time).</summary>
    [Serializable]
    public class ManagedDomain
    {
        [XmlAttribute("Domain")]
        public string Domain { get; set; }

        [XmlAttribute("Forest")]
        public string Forest { get; set; }

        [XmlAttribute("ParentDomain")]
        public string ParentDomain { get; set; }

        [XmlAttribute("Dc")]
        public string Dc { get; set; }

        [XmlAttribute("AltDc")]
        public string AltDc { get; set; }

        [XmlAttribute("IsDefault")]
        public bool IsDefault { get; set; }

        [XmlAttribute("Exclude")]
        public bool Exclude { get; set; }

        [XmlElement("Credential")]
        public string Credential { get; set; }

        [XmlAttribute("CredChanged")]
        public bool CredChanged { get; set; }

        [XmlAttribute("DomainSID")]
        public string DomainSID { get; set; }

        [XmlIgnore]
        public PSCredential Credentials { get; set; }
    }

    /// <summary>A managed forest: its root domain, global catalogs, UPN suffixes, Exchange management option and credentials.</summary>
    [Serializable]
    public class ManagedForest
    {
        [XmlAttribute("Forest")]
        public string Forest { get; set; }

        [XmlAttribute("RootDomain")]
        public string RootDomain { get; set; }

        [XmlAttribute("IsLocalForest")]
        public bool IsLocalForest { get; set; }

        [XmlAttribute("IsManualAdded")]
        public bool IsManualAdded { get; set; }

        [XmlAttribute("GCServer")]
        public string GCServer { get; set; }

        [XmlAttribute("AltGCServer")]
        public string AltGCServer { get; set; }

        [XmlElement("GlobalCatalog")]
        public List<string> GlobalCatalogs { get; set; }

        [XmlAttribute("DefaultSuffix")]
        public string DefaultSuffix { get; set; }

        [XmlElement("UPNSuffix")]
        public List<string> UPNSuffixes { get; set; }

        [XmlAttribute("ShowExpanded")]
        public bool ShowExpanded { get; set; }

        [XmlAttribute("ExchangeMgmt")]
        public ManagedForestsOptions ExchangeMgmt { get; set; }

        [XmlElement("Credential")]
        public string Credential { get; set; }

        [XmlAttribute("CredChanged")]
        public bool CredChanged { get; set; }

        [XmlIgnore]
        public PSCredential Credentials { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Common.Utils;

namespace Cyverex.PolicyManager.Common.License
{
    /// <summary>
    /// The Microsoft 365 licence cache (MS365LicenseCache.xml, beside the file of the Office365_LicenseDef setting):
    /// the tenant's licence plans, each with its services. A plan's or service's StringId is the name the older
    /// licence definition file (ConfigFileRootNode) gives it as Id; Id is the plan's or service's own id.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "LicenseCache")]
    public class LicenseCache
    {
        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(LicenseCache));

        [XmlElement("License")]
        public List<LicenseCacheItem> Licenses { get; set; }

        public static LicenseCache FromXml(string strXml)
        {
            return XmlText.FromXml<LicenseCache>(_serializer, strXml);
        }
    }

    /// <summary>What a licence plan and a service of one have alike: their ids, name and whether they apply to the
    /// whole tenant (a plan for the tenant, not users; a service every licence of the tenant includes).</summary>
    [Serializable]
    public abstract class LicenseCacheEntry
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("StringId")]
        public string StringId { get; set; }

        [XmlAttribute("DisplayName")]
        public string DisplayName { get; set; }

        [XmlAttribute("IsTenantWide")]
        public bool IsTenantWide { get; set; }
    }

    /// <summary>A licence plan and its services.</summary>
    [Serializable]
    public class LicenseCacheItem : LicenseCacheEntry
    {
        [XmlElement("Service")]
        public List<ServiceCacheItem> Services { get; set; }
    }

    /// <summary>A service of a licence plan, with the tenant's provisioning status of it (e.g. "Success").</summary>
    [Serializable]
    public class ServiceCacheItem : LicenseCacheEntry
    {
        [XmlAttribute("ProvisioningStatus")]
        public string ProvisioningStatus { get; set; }
    }
}

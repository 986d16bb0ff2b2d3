/*
 * Defines the XmlSerializer mapping for the license package, whose root element is
 * OfficeLicenseData. XmlLicense.FromXml turns package text into these objects, and each list holds
 * one section of the file. The XmlLicenseObject subclasses carry the shared id, SKU and name
 * attributes.
 */
namespace Cyverex.PolicyManager.Licenses
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    [XmlRoot("OfficeLicenseData")]
    public class XmlLicense
    {
        /// <summary>
        /// Created once and reused, because building an XmlSerializer for a type is costly.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(XmlLicense));

        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// Setting XmlResolver to null stops the reader from fetching external DTDs or entities
        /// that the document refers to. Malformed XML makes Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        public static XmlLicense FromXml(string xml)
        {
            using (var sr = new StringReader(xml))
            {
                using (var reader = new XmlTextReader(sr))
                {
                   reader.XmlResolver = null;
                   return Serializer.Deserialize(reader) as XmlLicense;
                }
            }
        }

        /// <summary>
        /// Get-only, pre-created lists: XmlSerializer adds items into the existing instance, so the
        /// list is empty rather than null when its section is absent.
        /// </summary>
        [XmlArray("LicenseList"), XmlArrayItem("License")]
        public List<XmlLicenseDef> Licenses { get; } = new List<XmlLicenseDef>();

        [XmlArray("LegacyDisplayNameList"), XmlArrayItem("LegacyDisplayName")]
        public List<LegacyDisplayNameEntry> LegacyDisplayNames { get; } = new List<LegacyDisplayNameEntry>();

        [XmlArray("CannotBeAssignedTogetherPlansList"), XmlArrayItem("CannotBeAssignedTogetherPlans")]
        public List<CannotBeAssignedTogetherPlans> CannotBeAssignedTogetherPlans { get; } = new List<CannotBeAssignedTogetherPlans>();

        [XmlArray("PriceList"), XmlArrayItem("PriceGroup")]
        public List<XmlLicensePriceGroup> PriceGroups { get; } = new List<XmlLicensePriceGroup>();

        [XmlArray("ServicePlanList"), XmlArrayItem("ServicePlan")]
        public List<XmlServicePlanDef> ServicePlans { get; } = new List<XmlServicePlanDef>();

        [XmlArray("ServiceOptionList"), XmlArrayItem("ServiceOption")]
        public List<XmlServiceOption> ServiceOptions { get; } = new List<XmlServiceOption>();
    }

    public abstract class XmlLicenseObject
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>
        /// The attribute must parse as a GUID, or deserialization fails.
        /// </summary>
        [XmlAttribute("skuId")]
        public Guid SkuId { get; set; }

        [XmlAttribute("displayName")]
        public string DisplayName { get; set; }

        [XmlAttribute("appliesTo")]
        public string AppliesTo { get; set; }

        [XmlAttribute("shortName")]
        public string ShortName { get; set; }
    }

    public class XmlLicenseDef : XmlLicenseObject
    {
        /// <summary>
        /// Without an array wrapper, repeated ServicePlan and ServiceOption elements sit directly
        /// inside the License element.
        /// </summary>
        [XmlElement("ServicePlan")]
        public List<XmlServicePlanRef> ServicePlanRefs { get; } = new List<XmlServicePlanRef>();

        [XmlElement("ServiceOption")]
        public List<XmlServiceOptionRef> ServiceOptionRefs { get; } = new List<XmlServiceOptionRef>();
    }

    public class LegacyDisplayNameEntry
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }

    public class CannotBeAssignedTogetherPlans
    {
        [XmlAttribute("service")]
        public string Service { get; set; }

        /// <summary>
        /// Kept as one raw string and not split here.
        /// </summary>
        [XmlAttribute("ids")]
        public string Ids { get; set; }
    }
}

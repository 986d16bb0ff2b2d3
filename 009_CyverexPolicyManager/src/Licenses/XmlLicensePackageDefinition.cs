/*
 * Declares the XML-serializable shapes of a license package definition: price groups per country
 * and currency, service plans that reference service options at a tier, and service options with
 * their tier values. Tier keeps its typed values as nullable properties excluded from
 * serialization. It exposes string attributes that convert to and from those values, so a missing
 * or blank attribute maps to null instead of a default.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Licenses;

namespace Cyverex.PolicyManager.Licenses
{
    public class XmlLicensePriceGroup
    {
        [XmlAttribute("country")]
        public string Country { get; set; }
        [XmlAttribute("currency")]
        public string Currency { get; set; }
        /// <summary>
        /// The list is get-only; XmlSerializer fills it by adding each Price element to this
        /// existing instance.
        /// </summary>
        [XmlElement("Price")]
        public List<XmlLicensePrice> Items { get; } = new List<XmlLicensePrice>();
    }

    public class XmlLicensePrice
    {
        [XmlAttribute("licenseId")]
        public string Id { get; set; }
        [XmlAttribute("value")]
        public double Value { get; set; }
    }

    public class XmlServicePlanRef
    {
        [XmlAttribute("id")]
        public string Id { get; set; }
    }

    public class XmlServicePlanDef : XmlLicenseObject
    {
        [XmlElement("ServiceOption")]
        public List<XmlServiceOptionRef> ServiceOptionRefs { get; } = new List<XmlServiceOptionRef>();
    }

    public class XmlServiceOptionRef
    {
        [XmlAttribute("id")]
        public string Id { get; set; }
        /// <summary>
        /// A missing tier attribute leaves Tier at 0.
        /// </summary>
        [XmlAttribute("tier")]
        public int Tier { get; set; }
    }

    public class XmlServiceOption
    {
        [XmlAttribute("id")]
        public string Id { get; set; }
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute("syntax")]
        public ServiceOptionSyntax Syntax { get; set; }
        [XmlAttribute("svc")]
        public string Svc { get; set; }
        [XmlAttribute("disabled")]
        public bool Disabled { get; set; }
        [XmlElement("ViolationNotes")]
        public string ViolationNotes { get; set; }
        [XmlElement("NotCollectedNotes")]
        public string NotCollectedNotes { get; set; }
        [XmlElement("NewlyAssignedNotes")]
        public string NewlyAssignedNotes { get; set; }
        /// <summary>
        /// Tier elements are read from inside a wrapping Tiers element.
        /// </summary>
        [XmlArray("Tiers")]
        [XmlArrayItem("Tier")]
        public List<XmlTier> Tiers { get; } = new List<XmlTier>();
    }

    public class XmlTier
    {
        [XmlAttribute("level")]
        public int Level { get; set; }
        [XmlAttribute("str")]
        public string StringValue { get; set; }
        [XmlIgnore]
        public DateTime? DateTimeValue { get; set; }
        /// <summary>
        /// Values are written in UTC form and parsed as UTC; a blank or whitespace-only attribute
        /// gives null.
        /// </summary>
        [XmlAttribute("dt")]
        public string DateTimeValueString
        {
            get {
                if (this.DateTimeValue.HasValue) {
                    return XmlConvert.ToString(this.DateTimeValue.Value, XmlDateTimeSerializationMode.Utc);
                }
                return null;
            }
            set { this.DateTimeValue = string.IsNullOrWhiteSpace(value) ? (DateTime?)null : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Utc); }
        }
        [XmlIgnore]
        public long? LongValue { get; set; }
        [XmlAttribute("long")]
        public string LongValueString {
            get {
                if (this.LongValue.HasValue) {
                    return XmlConvert.ToString(this.LongValue.Value);
                }
                return null;
            }
            // Parsed with XmlConvert, so the text must be an invariant integer; blank text gives
            // null.
            set { this.LongValue = string.IsNullOrWhiteSpace(value) ? (Int64?)null : XmlConvert.ToInt64(value); }
        }
        [XmlIgnore]
        public bool? BoolValue { get; set; }
        [XmlAttribute("bool")]
        public string BoolValueString {
            get {
                if (this.BoolValue.HasValue) {
                    return XmlConvert.ToString(this.BoolValue.Value);
                }
                return null;
            }
            // Lowercasing before parsing lets values such as "True" through, since
            // XmlConvert.ToBoolean accepts only lowercase true/false or 1/0; output is always
            // "true" or "false".
            set { this.BoolValue = string.IsNullOrWhiteSpace(value) ? (bool?)null : XmlConvert.ToBoolean(value.ToLower()); }
        }
    }
}

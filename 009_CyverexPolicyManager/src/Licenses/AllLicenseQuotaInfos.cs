using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    /// <summary>Every enabled licence quota rule's figures, as the rule manager gathers them for the host.</summary>
    public class AllLicenseQuotaInfos
    {
        public List<LicenseQuotaRecordInfo> QuotaRecords { get; set; }

        /// <summary>The figures as XML (XmlSerializer), the form the host's parameter content hands to the scripts.</summary>
        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(AllLicenseQuotaInfos)).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }

    /// <summary>One licence quota rule: its admin unit, label, contacts, counted users and per-licence figures.</summary>
    public class LicenseQuotaRecordInfo
    {
        public Guid VirtualAdminUnitId { get; set; }
        public Guid AdminUnitId { get; set; }
        public string AdminUnitName { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public List<string> NotifyContacts { get; set; }
        public int UsersCount { get; set; }
        public DateTime CollectedDate { get; set; }
        public List<LicenseQuotaPerSkuInfo> QuotaInfoData { get; set; }
    }

    /// <summary>One licence of a licence quota rule: quota, assigned and unassigned counts, price and enforcement.</summary>
    public class LicenseQuotaPerSkuInfo
    {
        public string Id { get; set; }
        public int Quota { get; set; }
        public int Assigned { get; set; }
        public int Unassigned { get; set; }
        public decimal Price { get; set; }
        public LicenseEnforcementQuotaModeEnum EnforceMode { get; set; }
    }
}

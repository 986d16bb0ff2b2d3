using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// What a licence quota rule collected: the users it counted and, per licence (SKU), the quota, the licences
    /// assigned and free, and whether the quota is enforced. The service keeps it as XML per rule.
    /// </summary>
    [Serializable]
    public class LicenseQuotaData
    {
        public int UsersCount { get; set; }

        public List<LicenseQuotaDataRecord> Data { get; set; }

        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(LicenseQuotaData));

        public static LicenseQuotaData FromXml(string strXml)
        {
            using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(strXml)))
            {
                reader.XmlResolver = null;
                return _serializer.Deserialize(reader) as LicenseQuotaData;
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

    /// <summary>One licence (SKU) of a licence quota rule's collected data.</summary>
    [Serializable]
    public class LicenseQuotaDataRecord
    {
        public string SkuId { get; set; }
        public int Quota { get; set; }
        public int Assigned { get; set; }
        public int Free { get; set; }
        public bool Active { get; set; }
    }
}

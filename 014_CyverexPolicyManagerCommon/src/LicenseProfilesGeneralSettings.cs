using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// General settings of the licence profiles: the enforcement mode and the SKUs left out.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LicenseProfilesGeneralSettings
    {
        [DataMember]
        public LicenseProfiles.EnforcementEnum Enforcement { get; set; }

        [DataMember]
        public List<string> DisabledSkuIds { get; set; }

        /// <summary>
        /// Deep copy through the data contract, so the console can keep the settings as loaded.
        /// </summary>
        public LicenseProfilesGeneralSettings Copy()
        {
            var serializer = new DataContractSerializer(typeof(LicenseProfilesGeneralSettings));
            using (var ms = new System.IO.MemoryStream())
            {
                serializer.WriteObject(ms, this);
                ms.Position = 0;
                return (LicenseProfilesGeneralSettings)serializer.ReadObject(ms);
            }
        }

        static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(LicenseProfilesGeneralSettings));

        public string ToXml()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var xmlr = new System.Xml.XmlWriterSettings() { Indent = true, Encoding = System.Text.Encoding.UTF8, OmitXmlDeclaration = true };
            using (var xw = System.Xml.XmlWriter.Create(sb, xmlr))
            {
                _serializer.Serialize(xw, this);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads what <see cref="ToXml"/> wrote; null for an empty value.
        /// </summary>
        public static LicenseProfilesGeneralSettings FromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            using (var reader = new System.IO.StringReader(xml))
            {
                return (LicenseProfilesGeneralSettings)_serializer.Deserialize(reader);
            }
        }
    }
}

namespace Cyverex.PolicyManager.Common.LicenseProfiles
{ 
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;


    /// <summary>
    /// Per-service entry inside a license plan definition; carried through both WCF data contracts
    /// and binary serialization.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LicenseServiceDefiniton
    {
        /// <summary>
        /// SkuId should be unique in the collection LicenseProfileDefiniton
        /// </summary>
        [DataMember]
        public string ServId { get; set; }

        /// <summary>
        /// From the global mannaged Licenses switch
        /// </summary>
        [DataMember]
        public EnforcementEnum Enforcement { get; set; }

        /// <summary>
        /// So that the user does not see a license that has been turned off, but the inspector still sees
        /// </summary>
        [DataMember]
        public VisibilityEnum Visibility { get; set; }
    }


    /// <summary>
    /// One license plan inside a profile; its Services list carries the per-service settings.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LicenseProfileDefiniton
    {
        /// <summary>
        /// SkuId should be unique in the collection LicenseProfileDefiniton
        /// </summary>
        [DataMember]
        public string PlanId { get; set; }

        /// <summary>
        /// From the global maneged Licenses switch
        /// </summary>
        [DataMember]
        public EnforcementEnum Enforcement { get; set; }

        /// <summary>
        /// So that the user does not see a license that has been turned off, but the inspector still sees
        /// </summary>
        [DataMember]
        public VisibilityEnum Visibility { get; set; }

        /// <summary>
        /// Here we will have a collection, but for now it should contain only one service
        /// </summary>
        [DataMember]
        public List<LicenseServiceDefiniton> Services { get; set; }
    }

    /// <summary>
    /// Scope of a license profile; it is sent over WCF and also saved as XML text through
    /// ToXml/FromXml.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LicenseProfileDataScopes
    {
        /// <summary>
        /// Building an XmlSerializer generates code, so a single static instance is cached and
        /// reused across all calls.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(LicenseProfileDataScopes));


        [DataMember]
        public LicenseProfileScopeEnum ScopeType { get; set; }

        [DataMember]
        public List<Guid> AssignedAdminUnits { get; set; }

        public string ToXml()
        {
            StringBuilder builder = new StringBuilder();
            // The declaration is written by hand and OmitXmlDeclaration suppresses the writer's
            // own, because writing to a StringBuilder would otherwise declare utf-16.
            builder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

            XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, Encoding = System.Text.Encoding.UTF8, OmitXmlDeclaration = true };

            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                Serializer.Serialize(writer, this);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns null on any failure, including null or malformed input, so callers must check
        /// for null rather than catch.
        /// </summary>
        public static LicenseProfileDataScopes FromXml(string xml)
        {
            try
            {
                using (XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(xml)))
                {
                    // DTDs are refused and external resolution disabled, so stored XML cannot pull
                    // in outside entities.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    return (LicenseProfileDataScopes)Serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// License profile as exchanged between client and service; Scope is the part that is also kept
    /// as XML.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LicenseProfileData
    {
        /// <summary>A deep copy (through the data contract).</summary>
        public LicenseProfileData Copy()
        {
            return Utils.DataContractCopy.Of(this);
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public LicenseProfileDataScopes Scope { get; set; }

        [DataMember]
        public List<LicenseProfileDefiniton> Definitons { get; set; }

        [DataMember]
        public string Tag { get; set; }

        [DataMember]
        public DateTime WhenUpdated { get; set; }

        [DataMember]
        public DateTime WhenCreated { get; set; }

        [DataMember]
        public CreatorInfo CreatorInfo { get; set; }

        [DataMember]
        public CreatorInfo ModifyInfo { get; set; }
    }
}

namespace Cyverex.PolicyManager
{
    /// <summary>Which optional attribute sets a domain's schema has (Exchange attributes, mS-DS-ConsistencyGuid, msDS-ExternalDirectoryObjectId), per domain when AD users are collected.</summary>
    public class AttributeSetPerDomainContext
    {
        public bool ExchAttributesPresent { get; set; }
        public bool MsDSConsistencyGuidPresent { get; set; }
        public bool MsDSExternalDirectoryObjectIdPresent { get; set; }
        public bool ADAlternativeUPNMatch { get; set; }
    }
}

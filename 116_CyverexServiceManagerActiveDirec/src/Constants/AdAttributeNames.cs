/*
 * Collects Active Directory attribute names as public string constants, so callers share one
 * spelling of each. Most identifiers repeat their value exactly and keep the LDAP casing, as in
 * lDAPDisplayName or sAMAccountName. Several ms-DS and msWMI names have two spellings. Some use an
 * underscore where the attribute has a hyphen. Others keep the hyphen. Because these are const
 * fields, C# copies each value into every assembly that uses it, so a changed value only reaches
 * callers after they are recompiled.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants
{
    /// <summary>
    ///     Active directory attribute names.
    /// </summary>
    public static class AdAttributeNames
    {
        public const string adminDisplayName = "adminDisplayName";
        public const string attributeDisplayNames = "attributeDisplayNames";
        public const string attributeSyntax = "attributeSyntax";
        public const string auxiliaryClass = "auxiliaryClass";
        public const string classDisplayName = "classDisplayName";
        public const string cn = "cn";
        /// <summary>
        /// This and the other naming-context names, such as defaultNamingContext,
        /// rootDomainNamingContext and schemaNamingContext, are published on the directory's root
        /// entry (rootDSE), not on ordinary objects.
        /// </summary>
        public const string configurationNamingContext = "configurationNamingContext";
        public const string defaultNamingContext = "defaultNamingContext";
        public const string description = "description";
        public const string distinguishedName = "distinguishedName";
        public const string canonicalName = "canonicalName";
        public const string dnsHostName = "dnsHostName";
        public const string governsID = "governsID";
        public const string isDefunct = "isDefunct";
        /// <summary>
        /// isDeleted marks a deleted object. lastKnownParent on such an object records the
        /// container it sat in before deletion.
        /// </summary>
        public const string isDeleted = "isDeleted";
        public const string lastKnownParent = "lastKnownParent";
        public const string isGlobalCatalogReady = "isGlobalCatalogReady";
        public const string isMemberOfPartialAttributeSet = "isMemberOfPartialAttributeSet";
        public const string isSingleValued = "isSingleValued";
        public const string lDAPDisplayName = "lDAPDisplayName";
        public const string linkID = "linkID";
        public const string mayContain = "mayContain";
        public const string mustContain = "mustContain";
        public const string name = "name";
        public const string namingContexts = "namingContexts";
        public const string objectClass = "objectClass";
        public const string objectClassCategory = "objectClassCategory";
        public const string objectGuid = "objectGuid";
        public const string objectSid = "objectSid";
        public const string oMObjectClass = "oMObjectClass";
        public const string oMSyntax = "oMSyntax";
        public const string possSuperiors = "possSuperiors";
        public const string possibleInferiors = "possibleInferiors";
        public const string rangeLower = "rangeLower";
        public const string rangeUpper = "rangeUpper";
        public const string rootDomainNamingContext = "rootDomainNamingContext";
        public const string sAMAccountName = "sAMAccountName";
        public const string sAMAccountType = "sAMAccountType";
        public const string schemaIDGUID = "schemaIDGUID";
        public const string attributeSecurityGUID = "attributeSecurityGUID";
        public const string schemaNamingContext = "schemaNamingContext";
        public const string searchFlags = "searchFlags";
        public const string subClassOf = "subClassOf";
        public const string systemAuxiliaryClass = "systemAuxiliaryClass";
        public const string systemFlags = "systemFlags";
        public const string systemMayContain = "systemMayContain";
        public const string systemMustContain = "systemMustContain";
        public const string systemPossSuperiors = "systemPossSuperiors";
        public const string whenCreated = "whenCreated";
        public const string whenChanged = "whenChanged";
        /// <summary>
        /// The directory lets this password attribute be written but never read back.
        /// </summary>
        public const string unicodePwd = "unicodePwd";
        /// <summary>
        /// pwdLastSet, lastLogon and accountExpires hold Windows FILETIME integers, unlike
        /// whenCreated and whenChanged, which are generalized-time strings.
        /// </summary>
        public const string pwdLastSet = "pwdLastSet";
        public const string userAccountControl = "userAccountControl";
        public const string lastLogon = "lastLogon";
        public const string logonCount = "logonCount";
        public const string memberOf = "memberOf";
        /// <summary>
        /// The directory returns only the owner, group, DACL or SACL parts that a search asks for.
        /// These are the same parts named in SecurityDescriptorFlags.
        /// </summary>
        public const string nTSecurityDescriptor = "nTSecurityDescriptor";
        public const string objectCategory = "objectCategory";
        /// <summary>
        /// Underscore spelling. This and the next two constants have no hyphenated counterpart in
        /// this class.
        /// </summary>
        public const string msDSReplAttributeMetaData = "msDS_ReplAttributeMetaData";
        public const string msDSReplValueMetaData = "msDS_ReplValueMetaData";
        public const string msDSExternalDirectoryObjectId = "msDS_ExternalDirectoryObjectId";
        public const string replPropertyMetaData = "replPropertyMetaData";
        public const string serverReference = "serverReference";
        /// <summary>
        /// This constant and msDSSiteNameUnescaped spell the same attribute with an underscore and
        /// with a hyphen. The two strings are not equal, so use the form the receiving code
        /// expects.
        /// </summary>
        public const string msDSSiteName = "msDS_SiteName";
        public const string msDSSiteNameUnescaped = "msDS-SiteName";
        public const string mSDSConsistencyGuid = "mS_DS_ConsistencyGuid";
        public const string mSDSConsistencyGuidUnescaped = "mS-DS-ConsistencyGuid";
        /// <summary>
        /// Hyphenated even though the identifier has no Unescaped suffix, the same as msWMIName.
        /// </summary>
        public const string msDSisGC = "msDS-isGC";
        public const string msDShasMasterNCsUnescaped = "msDS-hasMasterNCs";
        public const string invocationId = "invocationId";
        public const string operatingSystem = "operatingSystem";
        public const string systemOnly = "systemOnly";
        public const string parentGUID = "parentGUID";
        public const string userPrincipalName = "userPrincipalName";
        public const string replicateSingleObject = "replicateSingleObject";
        public const string options = "options";
        /// <summary>
        /// tokenGroups is computed on read and is returned only for a base-scope search on the
        /// object itself.
        /// </summary>
        public const string tokenGroups = "tokenGroups";
        public const string nCName = "nCName";
        public const string dnsRoot = "dnsRoot";
        public const string nETBIOSName = "nETBIOSName";
        public const string msDSEnabledFeatureUnescaped = "msDS-EnabledFeature";
        public const string displayName = "displayName";
        public const string rightsGuid = "rightsGuid";
        public const string homeDrive = "homeDrive";
        public const string homePath = "homePath";
        public const string scriptPath = "scriptPath";
        public const string profilePath = "profilePath";
        public const string userWorkstations = "userWorkstations";
        public const string accountExpires = "accountExpires";
        public const string primaryGroupID = "primaryGroupID";
        /// <summary>
        /// Here the Escaped suffix marks the underscore spelling, the reverse of the Unescaped
        /// convention.
        /// </summary>
        public const string msDSAllowedToDelegateToEscaped = "msDS_AllowedToDelegateTo";
        public const string userParameters = "userParameters";
        public const string sIDHistory = "sIDHistory";
        public const string logonHours = "logonHours";
        public const string groupType = "groupType";
        public const string showInAdvancedViewOnly = "showInAdvancedViewOnly";
        public const string trustAttributes = "trustAttributes";
        public const string trustDirection = "trustDirection";
        public const string trustType = "trustType";
        public const string fSMORoleOwner = "fSMORoleOwner";
        /// <summary>
        /// These two identifiers are PascalCase, but their values keep the attribute casing
        /// dnsRecord and dNSProperty.
        /// </summary>
        public const string DnsRecord = "dnsRecord";
        public const string DnsProperty = "dNSProperty";
        public const string versionNumber = "versionNumber";
        public const string gPCMachineExtensionNames = "gPCMachineExtensionNames";
        public const string gPCUserExtensionNames = "gPCUserExtensionNames";
        public const string msWMI_ChangeDate = "msWMI_ChangeDate";
        public const string msWMI_CreationDate = "msWMI_CreationDate";
        public const string msWMI_Parm2 = "msWMI_Parm2";
        public const string msWMIName = "msWMI-Name";
        public const string gPLink = "gPLink";
        public const string gPCWQLFilter = "gPCWQLFilter";
        public const string gPCFileSysPath = "gPCFileSysPath";
        public const string ipsecName = "ipsecName";
    }
}

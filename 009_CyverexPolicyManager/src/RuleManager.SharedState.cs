/*
 * Holds the static state that RuleManager shares across every instance and thread. This covers
 * Office 365 tenant settings, the rule run queue and executing thread, command-loading errors,
 * several caches with the lock objects declared beside them, and lookup tables keyed by object
 * type name. The picker tables map a type name either to a fixed comma-separated property list or
 * to a PowerShell script that builds such a list at run time. Every script ends in a comma join or
 * an empty string. All fields are initialized once, on first use of the type, so a failing
 * initializer surfaces there as a TypeInitializationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Model;

namespace Cyverex.PolicyManager
{
    partial class RuleManager : IDisposable
    {
        #region Office365 constants

        /// <summary>
        /// Starts as an empty string, so code that reads it before anything assigns it gets an
        /// empty tenant identifier, not null; string.IsNullOrEmpty covers both states. It is a
        /// single public static field, so the whole process shares one tenant value. Any code can
        /// overwrite it without taking a lock, and a later assignment replaces the value for every
        /// rule that reads it afterwards.
        /// </summary>
        public static string Office365TenantId = string.Empty;
        /// <summary>
        /// Follows the same pattern as the tenant identifier: it is empty until assigned and shared
        /// across the process. It is set independently of the tenant value. Code that needs both
        /// must check each one, because one being non-empty says nothing about the other.
        /// </summary>
        public static string Office365AzureAppId = string.Empty;
        /// <summary>
        /// Default base address of the sign-in authority. Unlike the two fields above it is preset
        /// rather than empty, so it can be used before any configuration is loaded. It ends with a
        /// slash, so a tenant identifier or path appended by plain concatenation must not start
        /// with another slash. If a value without the trailing slash is assigned, the two parts run
        /// together.
        /// </summary>
        public static string Office365AzureAuthUrl = "https://login.microsoftonline.com/";
        /// <summary>
        /// Starts empty, never null, at type load. The field is not readonly, so code may replace
        /// the whole list as well as add to it. List&lt;string&gt; accepts duplicates, keeps
        /// insertion order and does not protect concurrent writers, so threads adding domains at
        /// once need a shared lock such as SyncObj. Contains on this list compares ordinally and
        /// case-sensitively, so two spellings that differ only in case count as different domains.
        /// </summary>
        public static List<string> Office365TenantDomains = new List<string>();

        #endregion Office365 constants

        // Executing rule tread
        public static System.Threading.Thread CurrentExecutingRuleThread = null;

        // list of executed rules from EcexutionRuleList
        private static Dictionary<Guid, RunInfo> _currentRunningRulesInfo = new Dictionary<Guid, RunInfo>();

        /// <summary>
        /// One Mailer is constructed during static initialization and shared by every RuleManager
        /// instance and thread; nothing in this class creates a second one. If its constructor
        /// throws, the runtime wraps the exception in a TypeInitializationException. It does not
        /// retry a failed static initializer, so RuleManager stays unusable for the rest of the
        /// process.
        /// </summary>
        private static Mailer _mailer = new Mailer();

        /// <summary>
        /// Defaults to false, so Lync Online counts as off until some code sets it. The Office 365
        /// scripts further down never read this field. They test the session variable
        /// $Office365_UseLyncOnline against the string "1" instead, so setting this flag alone does
        /// not change what those scripts return.
        /// </summary>
        public static bool LyncOnlineEnabled = false;

        // error when load PS commands, don't clear
        private static string ErrorOnLoadingMessage = string.Empty;
        // error when load PS commands, don't clear
        private static bool ErrorOnLoadingCommandsOccurs = false;

        // all commandlet from PS
        private static readonly List<CommandInfo> _allCommandLetsInfos = new List<CommandInfo>();

        /// <summary>
        /// Lists six Microsoft.PowerShell module names. As a public array field it is neither
        /// readonly nor immutable: any caller can swap the whole array or overwrite one element,
        /// and the change is seen across the process. Array.IndexOf and LINQ Contains compare these
        /// strings ordinally and case-sensitively unless a comparer is passed. A module name
        /// reported with different casing would therefore not match.
        /// </summary>
        public static string[] ExcludeImportModules = new string[] { "Microsoft.PowerShell.Core", "Microsoft.PowerShell.Utility", "Microsoft.PowerShell.Security"
                                , "Microsoft.PowerShell.Management", "Microsoft.PowerShell.Host", "Microsoft.PowerShell.Diagnostics" };

        /// <summary>
        /// Starts empty at type load. It has the same string-to-string shape as the default picker
        /// table below, which carries built-in comma-separated property lists per type name. The
        /// Dictionary indexer throws KeyNotFoundException for a missing key, so lookups that may
        /// miss need TryGetValue. Add throws ArgumentException on an existing key, while assigning
        /// through the indexer overwrites the old value without notice.
        /// </summary>
        private static Dictionary<string, string> _dicParametersPickerInfo = new Dictionary<string, string>();

        #region Self-service cache

        /// <summary>
        /// Starts at zero. It is a 64-bit long, the same width as the Active Directory update
        /// sequence numbers that appear in the property lists below as uSNChanged and uSNCreated.
        /// C# guarantees atomic reads and writes only for types of 32 bits or fewer. In a 32-bit
        /// process this value is therefore read consistently only when every reader and writer
        /// holds one lock, such as AdCacheLock next to it.
        /// </summary>
        public static long AdCacheUSN = 0;
        /// <summary>
        /// A bare object used only as a monitor for lock statements; it holds no data. It is
        /// public, so code outside RuleManager can lock on it too, and every such lock competes
        /// with the others. If one thread holds it while waiting on a second lock that another
        /// thread takes first, in reverse order, both stop. Code that nests it with SyncObj or
        /// another lock must keep one order everywhere.
        /// </summary>
        public static object AdCacheLock = new object();
        /// <summary>
        /// A non-generic Hashtable, so keys and values are typed as object and value types are
        /// boxed when stored. Unlike Dictionary, its indexer returns null for a missing key instead
        /// of throwing, so a stored null and an absent key look the same; ContainsKey tells them
        /// apart. Hashtable supports many concurrent readers alongside one writer. Several writers
        /// at once need a lock such as AdCacheLock.
        /// </summary>
        public static Hashtable AdObjectsCashe = new Hashtable();
        /// <summary>
        /// Keyed by Guid, and Guid.Empty is a legal key like any other. The generic Dictionary
        /// indexer throws KeyNotFoundException on a miss, so reads that may not find an entry
        /// should use TryGetValue. Dictionary gives no guarantees under concurrent modification, so
        /// a thread that adds or removes records while others read needs a shared lock. The field
        /// is not readonly, so assigning a new dictionary replaces the whole cache at once.
        /// </summary>
        public static Dictionary<Guid, SelfServiceItemCache> SSRecordsCashe =
            new Dictionary<Guid, SelfServiceItemCache>();

        #endregion Self-service cache

        // 预配置用户的属性内容， 如果没有配制， 使用如下如下
        private static Dictionary<string, string> _dicDefaultParametersPickerInfo = new Dictionary<string, string>()
        {
            {"Empty", "" },
            {"AuditOwner",          "None,Create,HardDelete,MailboxLogin,Move,MoveToDeletedItems,SoftDelete,Update" },
            {"AuditDelegate",       "None,Create,FolderBind,HardDelete,Move,MoveToDeletedItems,SendAs,SendOnBehalf,SoftDelete,Update,UpdateFolderPermissions" },
            {"AuditAdmin",
                "None,Copy,Create,FolderBind,HardDelete,MessageBind,Move,MoveToDeletedItems,SendAs,SendOnBehalf,SoftDelete,Update,UpdateFolderPermissions" },
            {"ADObject", "AccountExpirationDate,accountExpires,AccountLockoutTime,AccountNotDelegated,adminCount,AllowReversiblePasswordEncryption,BadLogonCount,badPasswordTime,badPwdCount,CannotChangePassword,CanonicalName,Certificates,CN,codePage,countryCode,Created,createTimeStamp,Deleted,Description,DisplayName,DistinguishedName,DNSHostName,DoesNotRequirePreAuth,dSCorePropagationData,Enabled,HomedirRequired,HomePage,instanceType,IPv4Address,IPv6Address,isCriticalSystemObject,isDeleted,LastBadPasswordAttempt,LastKnownParent,lastLogoff,lastLogon,LastLogonDate,lastLogonTimestamp,localPolicyFlags,Location,LockedOut,logonCount,ManagedBy,MemberOf,MNSLogonAccount,Modified,modifyTimeStamp,msDFSR-ComputerReferenceBL,msDS-SupportedEncryptionTypes,msDS-User-Account-Control-Computed,msExchRMSComputerAccountsBL,Name,nTSecurityDescriptor,ObjectCategory,ObjectClass,ObjectGUID,objectSid,OperatingSystem,OperatingSystemHotfix,OperatingSystemServicePack,OperatingSystemVersion,PasswordExpired,PasswordLastSet,PasswordNeverExpires,PasswordNotRequired,PrimaryGroup,primaryGroupID,ProtectedFromAccidentalDeletion,pwdLastSet,rIDSetReferences,SamAccountName,sAMAccountType,sDRightsEffective,serverReferenceBL,ServiceAccount,servicePrincipalName,ServicePrincipalNames,SID,SIDHistory,TrustedForDelegation,TrustedToAuthForDelegation,UseDESKeyOnly,userAccountControl,userCertificate,UserPrincipalName,uSNChanged,uSNCreated,whenChanged,whenCreated,givenName,internetEncoding,legacyExchangeDN,mail,mailNickname,msExchAddressBookFlags,msExchBypassAudit,msExchMailboxAuditEnable,msExchMailboxAuditLogAgeLimit,msExchModerationFlags,msExchPoliciesIncluded,msExchProvisioningFlags,msExchRecipientDisplayType,msExchTransportRecipientSettingsFlags,msExchUMDtmfMap,msExchVersion,proxyAddresses,showInAddressBook,sn,targetAddress,accountNameHistory,City,Company,Country,Department,directReports,Division,EmailAddress,EmployeeID,EmployeeNumber,Fax,HomeDirectory,HomeDrive,homeMDB,homeMTA,HomePhone,Initials,lockoutTime,logonHours,LogonWorkstations,managedObjects,Manager,mDBUseDefaults,MobilePhone,msExchHomeServerName,msExchMailboxGuid,msExchMailboxSecurityDescriptor,msExchRBACPolicyLink,msExchRecipientTypeDetails,msExchTextMessagingState,msExchUserAccountControl,msExchUserCulture,msExchWhenMailboxCreated,Office,OfficePhone,Organization,OtherName,POBox,PostalCode,ProfilePath,protocolSettings,publicDelegatesBL,ScriptPath,SmartcardLogonRequired,State,StreetAddress,Surname,Title,GroupCategory,GroupScope,groupType,member,Members,systemFlags" },
{"Microsoft.ActiveDirectory.Management.ADComputer", "AccountExpirationDate,accountExpires,AccountLockoutTime,AccountNotDelegated,adminCount,AllowReversiblePasswordEncryption,BadLogonCount,badPasswordTime,badPwdCount,CannotChangePassword,CanonicalName,Certificates,CN,codePage,countryCode,Created,createTimeStamp,Deleted,Description,DisplayName,DistinguishedName,DNSHostName,DoesNotRequirePreAuth,dSCorePropagationData,Enabled,HomedirRequired,HomePage,instanceType,IPv4Address,IPv6Address,isCriticalSystemObject,isDeleted,LastBadPasswordAttempt,LastKnownParent,lastLogoff,lastLogon,LastLogonDate,lastLogonTimestamp,localPolicyFlags,Location,LockedOut,logonCount,ManagedBy,MemberOf,MNSLogonAccount,Modified,modifyTimeStamp,msDFSR-ComputerReferenceBL,msDS-SupportedEncryptionTypes,msDS-User-Account-Control-Computed,msExchRMSComputerAccountsBL,Name,nTSecurityDescriptor,ObjectCategory,ObjectClass,ObjectGUID,objectSid,OperatingSystem,OperatingSystemHotfix,OperatingSystemServicePack,OperatingSystemVersion,PasswordExpired,PasswordLastSet,PasswordNeverExpires,PasswordNotRequired,PrimaryGroup,primaryGroupID,ProtectedFromAccidentalDeletion,pwdLastSet,rIDSetReferences,SamAccountName,sAMAccountType,sDRightsEffective,serverReferenceBL,ServiceAccount,servicePrincipalName,ServicePrincipalNames,SID,SIDHistory,TrustedForDelegation,TrustedToAuthForDelegation,UseDESKeyOnly,userAccountControl,userCertificate,UserPrincipalName,uSNChanged,uSNCreated,whenChanged,whenCreated" },
{"Microsoft.ActiveDirectory.Management.ADObject",
        "CanonicalName,CN,countryCode,Created,createTimeStamp,Deleted,Description,DisplayName,DistinguishedName,dSCorePropagationData,givenName,instanceType,internetEncoding,isDeleted,LastKnownParent,legacyExchangeDN,mail,mailNickname,memberOf,Modified,modifyTimeStamp,msExchAddressBookFlags,msExchBypassAudit,msExchMailboxAuditEnable,msExchMailboxAuditLogAgeLimit,msExchModerationFlags,msExchPoliciesIncluded,msExchProvisioningFlags,msExchRecipientDisplayType,msExchTransportRecipientSettingsFlags,msExchUMDtmfMap,msExchVersion,Name,nTSecurityDescriptor,ObjectCategory,ObjectClass,ObjectGUID,ProtectedFromAccidentalDeletion,proxyAddresses,sDRightsEffective,showInAddressBook,sn,targetAddress,uSNChanged,uSNCreated,whenChanged,whenCreated" },
{"Microsoft.ActiveDirectory.Management.ADUser", "AccountExpirationDate,accountExpires,AccountLockoutTime,accountNameHistory,AccountNotDelegated,adminCount,AllowReversiblePasswordEncryption,BadLogonCount,badPasswordTime,badPwdCount,CannotChangePassword,CanonicalName,Certificates,City,CN,codePage,Company,Country,countryCode,Created,createTimeStamp,Deleted,Department,Description,directReports,DisplayName,DistinguishedName,Division,DoesNotRequirePreAuth,dSCorePropagationData,EmailAddress,EmployeeID,EmployeeNumber,Enabled,Fax,GivenName,HomeDirectory,HomedirRequired,HomeDrive,homeMDB,homeMTA,HomePage,HomePhone,Initials,instanceType,isCriticalSystemObject,isDeleted,LastBadPasswordAttempt,LastKnownParent,lastLogoff,lastLogon,LastLogonDate,lastLogonTimestamp,legacyExchangeDN,LockedOut,lockoutTime,logonCount,logonHours,LogonWorkstations,mail,mailNickname,managedObjects,Manager,mDBUseDefaults,MemberOf,MNSLogonAccount,MobilePhone,Modified,modifyTimeStamp,msDS-SupportedEncryptionTypes,msDS-User-Account-Control-Computed,msExchHomeServerName,msExchMailboxGuid,msExchMailboxSecurityDescriptor,msExchPoliciesIncluded,msExchRBACPolicyLink,msExchRecipientDisplayType,msExchRecipientTypeDetails,msExchTextMessagingState,msExchUMDtmfMap,msExchUserAccountControl,msExchUserCulture,msExchVersion,msExchWhenMailboxCreated,Name,nTSecurityDescriptor,ObjectCategory,ObjectClass,ObjectGUID,objectSid,Office,OfficePhone,Organization,OtherName,PasswordExpired,PasswordLastSet,PasswordNeverExpires,PasswordNotRequired,POBox,PostalCode,PrimaryGroup,primaryGroupID,ProfilePath,ProtectedFromAccidentalDeletion,protocolSettings,proxyAddresses,publicDelegatesBL,pwdLastSet,SamAccountName,sAMAccountType,ScriptPath,sDRightsEffective,ServicePrincipalNames,showInAddressBook,SID,SIDHistory,SmartcardLogonRequired,State,StreetAddress,Surname,Title,TrustedForDelegation,TrustedToAuthForDelegation,UseDESKeyOnly,userAccountControl,userCertificate,UserPrincipalName,uSNChanged,uSNCreated,whenChanged,whenCreated"
},
{"Microsoft.ActiveDirectory.Management.ADGroup",
        "adminCount,CanonicalName,CN,Created,createTimeStamp,Deleted,Description,DisplayName,DistinguishedName,dSCorePropagationData,GroupCategory,GroupScope,groupType,HomePage,instanceType,isCriticalSystemObject,isDeleted,LastKnownParent,ManagedBy,member,MemberOf,Members,Modified,modifyTimeStamp,Name,nTSecurityDescriptor,ObjectCategory,ObjectClass,ObjectGUID,objectSid,ProtectedFromAccidentalDeletion,SamAccountName,sAMAccountType,sDRightsEffective,SID,SIDHistory,systemFlags,uSNChanged,uSNCreated,whenChanged,whenCreated" },

// Office365
{"Microsoft.Online.Administration.User", "AlternateEmailAddresses,AlternateMobilePhones,AlternativeSecurityIds,BlockCredential,City,CloudExchangeRecipientDisplayType,Country,Department,DirSyncProvisioningErrors,DisplayName,Errors,ExtensionData,Fax,FirstName,ImmutableId,IndirectLicenseErrors,IsBlackberryUser,IsLicensed,LastDirSyncTime,LastName,LastPasswordChangeTimestamp,LicenseReconciliationNeeded,Licenses,LiveId,MobilePhone,MSExchRecipientTypeDetails,ObjectId,Office,OverallProvisioningStatus,PasswordNeverExpires,PasswordResetNotRequiredDuringActivate,PhoneNumber,PortalSettings,PostalCode,PreferredLanguage,ProxyAddresses,ReleaseTrack,ServiceInformation,SignInName,SoftDeletionTimestamp,State,StreetAddress,StrongAuthenticationMethods,StrongAuthenticationPhoneAppDetails,StrongAuthenticationProofupTime,StrongAuthenticationRequirements,StrongAuthenticationUserDetails,StrongPasswordRequired,StsRefreshTokensValidFrom,Title,UsageLocation,UserLandingPageIdentifierForO365Shell,UserPrincipalName,UserThemeIdentifierForO365Shell,UserType,ValidationStatus,WhenCreated" },
{"Hybrid.365.User", "AccountExpirationDate,AccountExpires,AccountLockoutTime,AccountNameHistory,AccountNotDelegated,AdminCount,AllowReversiblePasswordEncryption,AlternateEmailAddresses,AlternateMobilePhones,AlternativeSecurityIds,BadLogonCount,BadPasswordTime,BadPwdCount,BlockCredential,CannotChangePassword,CanonicalName,Certificates,City,CloudExchangeRecipientDisplayType,CN,CodePage,Company,Country,CountryCode,Created,CreateTimeStamp,Deleted,Department,Description,DirectReports,DirSyncProvisioningErrors,DisplayName,DistinguishedName,Division,DoesNotRequirePreAuth,dSCorePropagationData,EmailAddress,EmployeeID,EmployeeNumber,Enabled,Errors,ExtensionData,Fax,FirstName,GivenName,HomeDirectory,HomedirRequired,HomeDrive,HomeMDB,HomeMTA,HomePage,HomePhone,ImmutableId,IndirectLicenseErrors,Initials,InstanceType,IsBlackberryUser,IsCriticalSystemObject,IsDeleted,IsLicensed,LastBadPasswordAttempt,LastDirSyncTime,LastKnownParent,LastLogoff,LastLogon,LastLogonDate,LastLogonTimestamp,LastName,LastPasswordChangeTimestamp,LegacyExchangeDN,LicenseReconciliationNeeded,Licenses,LiveId,LockedOut,LockoutTime,LogonCount,LogonHours,LogonWorkstations,Mail,MailNickname,ManagedObjects,Manager,mDBUseDefaults,MemberOf,MNSLogonAccount,MobilePhone,Modified,modifyTimeStamp,msDS-SupportedEncryptionTypes,msDS-User-Account-Control-Computed,msExchHomeServerName,msExchMailboxGuid,msExchMailboxSecurityDescriptor,msExchPoliciesIncluded,msExchRBACPolicyLink,msExchRecipientDisplayType,msExchRecipientTypeDetails,msExchTextMessagingState,msExchUMDtmfMap,msExchUserAccountControl,msExchUserCulture,msExchVersion,msExchWhenMailboxCreated,Name,NTSecurityDescriptor,ObjectCategory,ObjectClass,ObjectGUID,ObjectId,ObjectSid,Office,OfficePhone,Organization,OtherName,OverallProvisioningStatus,PasswordExpired,PasswordLastSet,PasswordNeverExpires,PasswordNotRequired,PasswordResetNotRequiredDuringActivate,PhoneNumber,POBox,PortalSettings,PostalCode,PreferredLanguage,PrimaryGroup,PrimaryGroupID,ProfilePath,ProtectedFromAccidentalDeletion,ProtocolSettings,ProxyAddresses,PublicDelegatesBL,PwdLastSet,ReleaseTrack,SamAccountName,SamAccountType,ScriptPath,sDRightsEffective,ServiceInformation,ServicePrincipalNames,showInAddressBook,SID,SIDHistory,SignInName,SmartcardLogonRequired,SoftDeletionTimestamp,State,StreetAddress,StrongAuthenticationMethods,StrongAuthenticationPhoneAppDetails,StrongAuthenticationProofupTime,StrongAuthenticationRequirements,StrongAuthenticationUserDetails,StrongPasswordRequired,StsRefreshTokensValidFrom,Surname,Title,TrustedForDelegation,TrustedToAuthForDelegation,UsageLocation,UseDESKeyOnly,UserAccountControl,UserCertificate,UserLandingPageIdentifierForO365Shell,UserPrincipalName,UserThemeIdentifierForO365Shell,UserType,USNChanged,USNCreated,ValidationStatus,WhenChanged,WhenCreated" },

{"microsoft.graph.administrativeUnit", "Id,DisplayName,Description" },

{"microsoft.graph.authenticationMethod", "emailAuthenticationMethod,fido2AuthenticationMethod,microsoftAuthenticatorAuthenticationMethod,phoneAuthenticationMethod,softwareOathAuthenticationMethod,temporaryAccessPassAuthenticationMethod,windowsHelloForBusinessAuthenticationMethod" },

{"Microsoft.Online.Administration.Contact", "City,CompanyName,Country,Department,DirSyncProvisioningErrors,DisplayName,EmailAddress,Errors,ExtensionData,Fax,FirstName,LastDirSyncTime,LastName,MobilePhone,ObjectId,Office,PhoneNumber,PostalCode,ProxyAddresses,State,StreetAddress,Title,ValidationStatus" },
{"Microsoft.Online.Administration.Mail.Contact",
        "AdministrativeUnits,AllowUMCallsFromNonUsers,AssistantName,City,Company,CountryOrRegion,Department,DirectReports,DisplayName,DistinguishedName,ExchangeVersion,Fax,FirstName,GeoCoordinates,Guid,HomePhone,Id,Identity,Initials,IsDirSynced,IsValid,LastName,Manager,MobilePhone,Name,Notes,ObjectCategory,ObjectClass,ObjectState,Office,OrganizationalUnit,OrganizationId,OriginatingServer,OtherFax,OtherHomePhone,OtherTelephone,Pager,Phone,PhoneticDisplayName,PostalCode,PostOfficeBox,RecipientType,RecipientTypeDetails,SeniorityIndex,SimpleDisplayName,StateOrProvince,StreetAddress,TelephoneAssistant,Title,UMCallingLineIds,UMDialPlan,UMDtmfMap,VoiceMailSettings,WebPage,WhenChanged,WhenChangedUTC,WhenCreated,WhenCreatedUTC,WindowsEmailAddress" },
{"Deserialized.Microsoft.Exchange.Data.Directory.Management.Mailbox",
        "AcceptMessagesOnlyFrom,AcceptMessagesOnlyFromDLMembers,AcceptMessagesOnlyFromSendersOrMembers,AccountDisabled,AddressBookPolicy,AddressListMembership,AdminDisplayVersion,AdministrativeUnits,AggregatedMailboxGuids,Alias,AntispamBypassEnabled,ArbitrationMailbox,ArchiveDatabase,ArchiveDomain,ArchiveGuid,ArchiveName,ArchiveQuota,ArchiveRelease,ArchiveState,ArchiveStatus,ArchiveWarningQuota,AuditAdmin,AuditDelegate,AuditEnabled,AuditLogAgeLimit,AuditOwner,AuditStorageEndTimeUTC,AuditStorageStartTimeUTC,AuditStorageState,BypassModerationFromSendersOrMembers,CalendarLoggingQuota,CalendarRepairDisabled,CalendarVersionStoreDisabled,CustomAttribute1,CustomAttribute10,CustomAttribute11,CustomAttribute12,CustomAttribute13,CustomAttribute14,CustomAttribute15,CustomAttribute2,CustomAttribute3,CustomAttribute4,CustomAttribute5,CustomAttribute6,CustomAttribute7,CustomAttribute8,CustomAttribute9,Database,DataEncryptionPolicy,DefaultPublicFolderMailbox,DeliverToMailboxAndForward,DisabledArchiveDatabase,DisabledArchiveGuid,DisabledMailboxLocations,DisplayName,DistinguishedName,DowngradeHighPriorityMessagesEnabled,EffectivePublicFolderMailbox,EmailAddresses,EmailAddressPolicyEnabled,EndDateForRetentionHold,ExchangeGuid,ExchangeSecurityDescriptor,ExchangeUserAccountControl,ExchangeVersion,ExtensionCustomAttribute1,ExtensionCustomAttribute2,ExtensionCustomAttribute3,ExtensionCustomAttribute4,ExtensionCustomAttribute5,Extensions,ExternalDirectoryObjectId,ExternalOofOptions,ForwardingAddress,ForwardingSmtpAddress,GeneratedOfflineAddressBooks,GrantSendOnBehalfTo,Guid,HasPicture,HasSnackyAppData,HasSpokenName,HiddenFromAddressListsEnabled,Id,Identity,ImListMigrationCompleted,ImmutableId,IncludeInGarbageCollection,InPlaceHolds,IsDirSynced,IsExcludedFromServingHierarchy,IsHierarchyReady,IsHierarchySyncEnabled,IsInactiveMailbox,IsLinked,IsMachineToPersonTextMessagingEnabled,IsMailboxEnabled,IsPersonToPersonTextMessagingEnabled,IsResource,IsRootPublicFolderMailbox,IsShared,IsSoftDeletedByDisable,IsSoftDeletedByRemove,IssueWarningQuota,IsValid,JournalArchiveAddress,Languages,LastExchangeChangedTime,LegacyExchangeDN,LinkedMasterAccount,LitigationHoldDate,LitigationHoldDuration,LitigationHoldEnabled,LitigationHoldOwner,MailboxContainerGuid,MailboxLocations,MailboxMoveBatchName,MailboxMoveFlags,MailboxMoveRemoteHostName,MailboxMoveSourceMDB,MailboxMoveStatus,MailboxMoveTargetMDB,MailboxPlan,MailboxProvisioningConstraint,MailboxProvisioningPreferences,MailboxRelease,MailTip,MailTipTranslations,ManagedFolderMailboxPolicy,MaxBlockedSenders,MaxReceiveSize,MaxSafeSenders,MaxSendSize,MessageCopyForSendOnBehalfEnabled,MessageCopyForSentAsEnabled,MessageTrackingReadStatusEnabled,MicrosoftOnlineServicesID,ModeratedBy,ModerationEnabled,Name,NetID,ObjectCategory,ObjectClass,ObjectState,Office,OfflineAddressBook,OrganizationalUnit,OrganizationId,OriginatingServer,PersistedCapabilities,PoliciesExcluded,PoliciesIncluded,PrimarySmtpAddress,ProhibitSendQuota,ProhibitSendReceiveQuota,ProtocolSettings,QueryBaseDN,QueryBaseDNRestrictionEnabled,RecipientLimits,RecipientType,RecipientTypeDetails,ReconciliationId,RecoverableItemsQuota,RecoverableItemsWarningQuota,RejectMessagesFrom,RejectMessagesFromDLMembers,RejectMessagesFromSendersOrMembers,RemoteAccountPolicy,RemoteRecipientType,RequireSenderAuthenticationEnabled,ResetPasswordOnNextLogon,ResourceCapacity,ResourceCustom,ResourceType,RetainDeletedItemsFor,RetainDeletedItemsUntilBackup,RetentionComment,RetentionHoldEnabled,RetentionPolicy,RetentionUrl,RoleAssignmentPolicy,RoomMailboxAccountEnabled,RulesQuota,SamAccountName,SCLDeleteEnabled,SCLDeleteThreshold,SCLJunkEnabled,SCLJunkThreshold,SCLQuarantineEnabled,SCLQuarantineThreshold,SCLRejectEnabled,SCLRejectThreshold,SendModerationNotifications,ServerLegacyDN,ServerName,SharingPolicy,SiloName,SimpleDisplayName,SingleItemRecoveryEnabled,SKUAssigned,SourceAnchor,StartDateForRetentionHold,StsRefreshTokensValidFrom,ThrottlingPolicy,UMDtmfMap,UMEnabled,UnifiedMailbox,UsageLocation,UseDatabaseQuotaDefaults,UseDatabaseRetentionDefaults,UserCertificate,UserPrincipalName,UserSMimeCertificate,WhenChanged,WhenChangedUTC,WhenCreated,WhenCreatedUTC,WhenMailboxCreated,WhenSoftDeleted,WindowsEmailAddress,WindowsLiveID" },

// On-Prem Exchange
{"Microsoft.Exchange.Data.Directory.Management.Mailbox",
        "AcceptMessagesOnlyFrom,AcceptMessagesOnlyFromDLMembers,AcceptMessagesOnlyFromSendersOrMembers,AddressBookPolicy,AddressListMembership,Alias,AntispamBypassEnabled,ArbitrationMailbox,ArchiveDatabase,ArchiveDomain,ArchiveGuid,ArchiveName,ArchiveQuota,ArchiveStatus,ArchiveWarningQuota,AuditAdmin,AuditDelegate,AuditEnabled,AuditLogAgeLimit,AuditOwner,BypassModerationFromSendersOrMembers,CalendarRepairDisabled,CalendarVersionStoreDisabled,CustomAttribute1,CustomAttribute10,CustomAttribute11,CustomAttribute12,CustomAttribute13,CustomAttribute14,CustomAttribute15,CustomAttribute2,CustomAttribute3,CustomAttribute4,CustomAttribute5,CustomAttribute6,CustomAttribute7,CustomAttribute8,CustomAttribute9,Database,DeliverToMailboxAndForward,DisabledArchiveDatabase,DisabledArchiveGuid,DisplayName,DistinguishedName,DowngradeHighPriorityMessagesEnabled,EmailAddresses,EmailAddressPolicyEnabled,EndDateForRetentionHold,ExchangeGuid,ExchangeSecurityDescriptor,ExchangeUserAccountControl,ExchangeVersion,ExtensionCustomAttribute1,ExtensionCustomAttribute2,ExtensionCustomAttribute3,ExtensionCustomAttribute4,ExtensionCustomAttribute5,Extensions,ExternalDirectoryObjectId,ExternalOofOptions,ForwardingAddress,ForwardingSmtpAddress,GrantSendOnBehalfTo,Guid,HasPicture,HasSpokenName,HiddenFromAddressListsEnabled,Identity,ImmutableId,IsLinked,IsMachineToPersonTextMessagingEnabled,IsMailboxEnabled,IsPersonToPersonTextMessagingEnabled,IsResource,IsShared,IssueWarningQuota,IsValid,Languages,LastExchangeChangedTime,LegacyExchangeDN,LinkedMasterAccount,LitigationHoldDate,LitigationHoldEnabled,LitigationHoldOwner,MailboxMoveBatchName,MailboxMoveFlags,MailboxMoveRemoteHostName,MailboxMoveSourceMDB,MailboxMoveStatus,MailboxMoveTargetMDB,MailboxPlan,MailTip,MailTipTranslations,ManagedFolderMailboxPolicy,MaxBlockedSenders,MaxReceiveSize,MaxSafeSenders,MaxSendSize,MessageTrackingReadStatusEnabled,ModeratedBy,ModerationEnabled,Name,ObjectCategory,ObjectClass,ObjectState,Office,OfflineAddressBook,OrganizationalUnit,OrganizationId,OriginatingServer,PartnerObjectId,PersistedCapabilities,PoliciesExcluded,PoliciesIncluded,PrimarySmtpAddress,ProhibitSendQuota,ProhibitSendReceiveQuota,ProtocolSettings,QueryBaseDNRestrictionEnabled,RecipientLimits,RecipientType,RecipientTypeDetails,ReconciliationId,RecoverableItemsQuota,RecoverableItemsWarningQuota,RejectMessagesFrom,RejectMessagesFromDLMembers,RejectMessagesFromSendersOrMembers,RemoteAccountPolicy,RemoteRecipientType,RequireSenderAuthenticationEnabled,ResourceCapacity,ResourceCustom,ResourceType,RetainDeletedItemsFor,RetainDeletedItemsUntilBackup,RetentionComment,RetentionHoldEnabled,RetentionPolicy,RetentionUrl,RoleAssignmentPolicy,RulesQuota,SamAccountName,SCLDeleteEnabled,SCLDeleteThreshold,SCLJunkEnabled,SCLJunkThreshold,SCLQuarantineEnabled,SCLQuarantineThreshold,SCLRejectEnabled,SCLRejectThreshold,SendModerationNotifications,ServerLegacyDN,ServerName,SharingPolicy,SimpleDisplayName,SingleItemRecoveryEnabled,SKUAssigned,StartDateForRetentionHold,ThrottlingPolicy,UMDtmfMap,UMEnabled,UsageLocation,UseDatabaseQuotaDefaults,UseDatabaseRetentionDefaults,UserCertificate,UserPrincipalName,UserSMimeCertificate,WhenChanged,WhenChangedUTC,WhenCreated,WhenCreatedUTC,WhenMailboxCreated,WindowsEmailAddress,WindowsLiveID" },
{"Microsoft.ActiveDirectory.Management.ADOrganizationalUnit",
        "CanonicalName,City,CN,Country,Created,createTimeStamp,Deleted,Description,DisplayName,DistinguishedName,dSCorePropagationData,gPLink,instanceType,isCriticalSystemObject,isDeleted,LastKnownParent,LinkedGroupPolicyObjects,ManagedBy,Modified,modifyTimeStamp,Name,nTSecurityDescriptor,ObjectCategory,ObjectClass,ObjectGUID,ou,PostalCode,ProtectedFromAccidentalDeletion,sDRightsEffective,showInAdvancedViewOnly,State,StreetAddress,systemFlags,uSNChanged,uSNCreated,whenChanged,whenCreated" },
{"Microsoft.Exchange.Management.RecipientTasks.MailboxAcePresentationObject", "AccessRights,Deny,Identity,InheritanceType,IsInherited,IsValid,ObjectState,User" },
{"Microsoft.Exchange.Data.Directory.Management.ExchangeServer",
        "AdminDisplayVersion,CurrentConfigDomainController,CurrentDomainControllers,CurrentGlobalCatalogs,CustomerFeedbackEnabled,DataPath,DistinguishedName,Domain,Edition,ErrorReportingEnabled,ExchangeLegacyDN,ExchangeLegacyServerRole,ExchangeVersion,Fqdn,Guid,Identity,InternetWebProxy,IsClientAccessServer,IsE14OrLater,IsEdgeServer,IsExchange2007OrLater,IsExchange2007TrialEdition,IsExpiredExchange2007TrialEdition,IsHubTransportServer,IsMailboxServer,IsProvisionedServer,IsUnifiedMessagingServer,IsValid,Name,NetworkAddress,ObjectCategory,ObjectClass,ObjectState,OrganizationalUnit,OrganizationId,OriginatingServer,ProductID,RemainingTrialPeriod,ServerRole,Site,StaticConfigDomainController,StaticDomainControllers,StaticExcludedDomainControllers,StaticGlobalCatalogs,WhenChanged,WhenChangedUTC,WhenCreated,WhenCreatedUTC" },
{"Microsoft.Exchange.Data.Directory.SystemConfiguration.MailboxDatabase",
        "ActivationPreference,AdminDisplayName,AdministrativeGroup,AllowFileRestore,AvailableNewMailboxSpace,BackgroundDatabaseMaintenance,BackgroundDatabaseMaintenanceDelay,BackgroundDatabaseMaintenanceSerialization,BackupInProgress,CachedClosedTables,CachePriority,CircularLoggingEnabled,DatabaseCopies,DatabaseCreated,DatabaseExtensionSize,DatabaseSize,DataMoveReplicationConstraint,DeletedItemRetention,Description,DistinguishedName,DumpsterServersNotAvailable,DumpsterStatistics,EdbFilePath,EventHistoryRetentionPeriod,ExchangeLegacyDN,ExchangeVersion,Guid,Identity,IndexEnabled,IsExcludedFromProvisioning,IsMailboxDatabase,IsPublicFolderDatabase,IssueWarningQuota,IsSuspendedFromProvisioning,IsValid,JournalRecipient,LastCopyBackup,LastDifferentialBackup,LastFullBackup,LastIncrementalBackup,LogBuffers,LogCheckpointDepth,LogFilePrefix,LogFileSize,LogFolderPath,MailboxRetention,MaintenanceSchedule,MasterServerOrAvailabilityGroup,MasterType,MaximumBackgroundDatabaseMaintenanceInterval,MaximumCursors,MaximumOpenTables,MaximumPreReadPages,MaximumReplayPreReadPages,MaximumSessions,MaximumTemporaryTables,MaximumVersionStorePages,MimimumBackgroundDatabaseMaintenanceInterval,MountAtStartup,Mounted,MountedOnServer,Name,ObjectCategory,ObjectClass,ObjectState,OfflineAddressBook,Organization,OrganizationId,OriginalDatabase,OriginatingServer,PreferredVersionStorePages,ProhibitSendQuota,ProhibitSendReceiveQuota,PublicFolderDatabase,QuotaNotificationSchedule,RecoverableItemsQuota,RecoverableItemsWarningQuota,Recovery,ReplayBackgroundDatabaseMaintenance,ReplayBackgroundDatabaseMaintenanceDelay,ReplayCachePriority,ReplayCheckpointDepth,ReplayLagTimes,ReplicationType,RetainDeletedItemsUntilBackup,RpcClientAccessServer,Server,ServerName,Servers,SnapshotLastCopyBackup,SnapshotLastDifferentialBackup,SnapshotLastFullBackup,SnapshotLastIncrementalBackup,TemporaryDataFolderPath,TruncationLagTimes,WhenChanged,WhenChangedUTC,WhenCreated,WhenCreatedUTC" },

{"Microsoft.Exchange.Data.Directory.Management.DistributionGroup",  "AcceptMessagesOnlyFrom,AcceptMessagesOnlyFromDLMembers,AcceptMessagesOnlyFromSendersOrMembers,AddressListMembership,Alias,ArbitrationMailbox,BypassModerationFromSendersOrMembers,BypassNestedModerationEnabled,CustomAttribute1,CustomAttribute10,CustomAttribute11,CustomAttribute12,CustomAttribute13,CustomAttribute14,CustomAttribute15,CustomAttribute2,CustomAttribute3,CustomAttribute4,CustomAttribute5,CustomAttribute6,CustomAttribute7,CustomAttribute8,CustomAttribute9,DisplayName,DistinguishedName,EmailAddresses,EmailAddressPolicyEnabled,ExchangeVersion,ExpansionServer,ExtensionCustomAttribute1,ExtensionCustomAttribute2,ExtensionCustomAttribute3,ExtensionCustomAttribute4,ExtensionCustomAttribute5,ExternalDirectoryObjectId,GrantSendOnBehalfTo,GroupType,Guid,HiddenFromAddressListsEnabled,Identity,IsValid,LastExchangeChangedTime,LegacyExchangeDN,MailTip,MailTipTranslations,ManagedBy,MaxReceiveSize,MaxSendSize,MemberDepartRestriction,MemberJoinRestriction,ModeratedBy,ModerationEnabled,Name,ObjectCategory,ObjectClass,ObjectState,OrganizationalUnit,OrganizationId,OriginatingServer,PartnerObjectId,PoliciesExcluded,PoliciesIncluded,PrimarySmtpAddress,RecipientType,RecipientTypeDetails,RejectMessagesFrom,RejectMessagesFromDLMembers,RejectMessagesFromSendersOrMembers,ReportToManagerEnabled,ReportToOriginatorEnabled,RequireSenderAuthenticationEnabled,SamAccountName,SendModerationNotifications,SendOofMessageToOriginatorEnabled,SimpleDisplayName,UMDtmfMap,WhenChanged,WhenChangedUTC,WhenCreated,WhenCreatedUTC,WindowsEmailAddress"},

{"Deserialized.Microsoft.Exchange.Management.MapiTasks.Presentation.MailboxStatistics",  "AdvancedDataEncryptionDetails,AssociatedItemCount,AttachmentTableAvailableSize,AttachmentTableTotalSize,BigFunnelFilterTableAvailableSize,BigFunnelFilterTableTotalSize,BigFunnelIsEnabled,BigFunnelPostingListTableAvailableSize,BigFunnelPostingListTableTotalSize,CurrentSchemaVersion,Database,DatabaseIssueWarningQuota,DatabaseName,DatabaseProhibitSendQuota,DatabaseProhibitSendReceiveQuota,DataEncryptionPolicyId,DeletedItemCount,DisconnectDate,DisconnectReason,DisplayName,DumpsterMessagesPerFolderCountReceiveQuota,DumpsterMessagesPerFolderCountWarningQuota,ExternalDirectoryOrganizationId,FolderHierarchyChildrenCountReceiveQuota,FolderHierarchyChildrenCountWarningQuota,FolderHierarchyDepthReceiveQuota,FolderHierarchyDepthWarningQuota,FoldersCountReceiveQuota,FoldersCountWarningQuota,Identity,IsArchiveMailbox,IsClutterEnabled,IsDatabaseCopyActive,IsEncrypted,IsMoveDestination,IsQuarantined,IsValid,ItemCount,KeyVersionID,LastLoggedOnUserAccount,LastLogoffTime,LastLogonTime,LegacyDN,MailboxGuid,MailboxMessagesPerFolderCountReceiveQuota,MailboxMessagesPerFolderCountWarningQuota,MailboxTableIdentifier,MailboxType,MailboxTypeDetail,MapiIdentity,MessageTableAvailableSize,MessageTableTotalSize,MoveHistory,NamedPropertiesCountQuota,ObjectClass,ObjectState,OriginatingServer,OtherTablesAvailableSize,OtherTablesTotalSize,OwnerADGuid,QuarantineDescription,QuarantineEnd,QuarantineFileVersion,QuarantineLastCrash,ServerName,StorageLimitStatus,SystemMessageCount,SystemMessageSize,SystemMessageSizeShutoffQuota,SystemMessageSizeWarningQuota,TotalDeletedItemSize,TotalItemSize" },
{"OneDriveUsers", "UserName,FirstName,LastName,Department,WorkEmail,PersonalSpace,AboutMe,HomePhone,WebSite,CellPhone,Title,Office,msOnline-ObjectId,SPS-Department,SPS-SipAddress,SPS-UserPrincipalName,SPS-PictureExchangeSyncState,SPS-PrivacyPeople,SPS-PersonalSiteLastCreationTime" },
{"Microsoft.Online.Administration.Domain", "Authentication,Capabilities,ExtensionData,IsDefault,IsInitial,Name,RootDomain,Status,VerificationMethod" },
{"Deserialized.Microsoft.Exchange.Data.Directory.Management.DistributionGroup",  "AcceptMessagesOnlyFrom,AcceptMessagesOnlyFromDLMembers,AcceptMessagesOnlyFromSendersOrMembers,AddressListMembership,AdministrativeUnits,Alias,ArbitrationMailbox,BypassModerationFromSendersOrMembers,BypassNestedModerationEnabled,CustomAttribute1,CustomAttribute10,CustomAttribute11,CustomAttribute12,CustomAttribute13,CustomAttribute14,CustomAttribute15,CustomAttribute2,CustomAttribute3,CustomAttribute4,CustomAttribute5,CustomAttribute6,CustomAttribute7,CustomAttribute8,CustomAttribute9,DisplayName,DistinguishedName,EmailAddresses,EmailAddressPolicyEnabled,ExchangeVersion,ExpansionServer,ExtensionCustomAttribute1,ExtensionCustomAttribute2,ExtensionCustomAttribute3,ExtensionCustomAttribute4,ExtensionCustomAttribute5,ExternalDirectoryObjectId,GrantSendOnBehalfTo,GroupType,Guid,HiddenFromAddressListsEnabled,Id,Identity,IsDirSynced,IsValid,LastExchangeChangedTime,LegacyExchangeDN,MailTip,MailTipTranslations,ManagedBy,MaxReceiveSize,MaxSendSize,MemberDepartRestriction,MemberJoinRestriction,ModeratedBy,ModerationEnabled,Name,ObjectCategory,ObjectClass,ObjectState,OrganizationalUnit,OrganizationId,OriginatingServer,PoliciesExcluded,PoliciesIncluded,PrimarySmtpAddress,RecipientType,RecipientTypeDetails,RejectMessagesFrom,RejectMessagesFromDLMembers,RejectMessagesFromSendersOrMembers,ReportToManagerEnabled,ReportToOriginatorEnabled,RequireSenderAuthenticationEnabled,SamAccountName,SendModerationNotifications,SendOofMessageToOriginatorEnabled,SimpleDisplayName,UMDtmfMap,WhenChanged,WhenChangedUTC,WhenCreated,WhenCreatedUTC,WindowsEmailAddress" },
{"Microsoft.Online.Administration.Group", "CommonName,Description,DirSyncProvisioningErrors,DisplayName,EmailAddress,Errors,ExtensionData,GroupType,IsSystem,LastDirSyncTime,Licenses,ManagedBy,ObjectId,ProxyAddresses,ValidationStatus" },
{"Microsoft.Online.Administration.Subscription", "DateCreated,ExtensionData,IsTrial,NextLifecycleDate,ObjectId,OcpSubscriptionId,OwnerObjectId,OwnerType,ServiceStatus,SkuId,SkuPartNumber,Status,TotalLicenses" },

{"Deserialized.Microsoft.Exchange.Data.Directory.Permission.RecipientPermission",  "AccessControlType,AccessRights,Identity,InheritanceType,IsInherited,IsValid,ObjectState,Trustee"},

{"Microsoft.Exchange.Management.Tasks.MailboxFolderConfiguration",  "Date,DeletedItemsInFolder,DeletedItemsInFolderAndSubfolders,FolderAndSubfolderSize,FolderId,FolderPath,FolderSize,FolderType,Identity,IsValid,ItemsInFolder,ItemsInFolderAndSubfolders,ManagedFolder,Name,NewestDeletedItemLastModifiedDate,NewestDeletedItemReceivedDate,NewestItemLastModifiedDate,NewestItemReceivedDate,ObjectState,OldestDeletedItemLastModifiedDate,OldestDeletedItemReceivedDate,OldestItemLastModifiedDate,OldestItemReceivedDate,SearchFolders,TopClientInfoCountForSubject,TopClientInfoForSubject,TopSubject,TopSubjectClass,TopSubjectCount,TopSubjectFrom,TopSubjectPath,TopSubjectReceivedTime,TopSubjectSize"},
{"Microsoft.Rtc.Management.ADConnect.Schema.OCSADUser", "AcpInfo,ArchivingPolicy,AudioVideoDisabled,ClientPolicy,ClientVersionPolicy,ConferencingPolicy,DialPlan,DisplayName,DistinguishedName,Enabled,EnabledForFederation,EnabledForInternetAccess,EnabledForRichPresence,EnterpriseVoiceEnabled,ExchangeArchivingPolicy,ExperiencePolicy,ExternalAccessPolicy,ExUmEnabled,FirstName,Guid,HomeServer,HostedVoiceMail,HostedVoicemailPolicy,HostingProvider,Identity,IPPBXSoftPhoneRoutingEnabled,IsByPassValidation,IsValid,LastName,LegalInterceptPolicy,LineServerURI,LineURI,LocationPolicy,MobilityPolicy,Name,ObjectCategory,ObjectClass,ObjectId,ObjectState,OriginatingServer,OriginatorSid,PersistentChatPolicy,PinPolicy,PresencePolicy,PrivateLine,ProxyAddresses,PublicNetworkEnabled,RegistrarPool,RemoteCallControlTelephonyEnabled,SamAccountName,Sid,SipAddress,TargetRegistrarPool,TargetServerIfMoving,TenantId,UserPrincipalName,UserRoutingGroupId,UserServicesPolicy,VoicePolicy,VoiceRoutingPolicy,WhenChanged,WhenCreated,WindowsEmailAddress"},
// Cyverex
{"CyverexAdoption", "Upn,ManagerUpn,License,LicenseDisp,EOLL,SkLL,OnLL,ShLL,YmLL,TmLL,C1,C2,Act,WhenCreated" },
{"CyverexAdoptionFilter", "Domain,Department,Office,Country,City,Company,ManagerUpn,E1,E2,E3,E4,E5,E6,E7,E8,E9,E10,E11,E12,E13,E14,E15,ParentCanonicalName" },

//Combination type
{"Office365MailboxPlusUser", "AlternateEmailAddresses,AlternateMobilePhones,AlternativeSecurityIds,BlockCredential,City,CloudExchangeRecipientDisplayType,Country,Department,DirSyncProvisioningErrors,DisplayName,Errors,ExtensionData,Fax,FirstName,ImmutableId,IndirectLicenseErrors,IsBlackberryUser,IsLicensed,LastDirSyncTime,LastName,LastPasswordChangeTimestamp,LicenseReconciliationNeeded,Licenses,LiveId,MobilePhone,MSExchRecipientTypeDetails,ObjectId,Office,OverallProvisioningStatus,PasswordNeverExpires,PasswordResetNotRequiredDuringActivate,PhoneNumber,PortalSettings,PostalCode,PreferredLanguage,ProxyAddresses,ReleaseTrack,ServiceInformation,SignInName,SoftDeletionTimestamp,State,StreetAddress,StrongAuthenticationMethods,StrongAuthenticationPhoneAppDetails,StrongAuthenticationProofupTime,StrongAuthenticationRequirements,StrongAuthenticationUserDetails,StrongPasswordRequired,StsRefreshTokensValidFrom,Title,UsageLocation,UserLandingPageIdentifierForO365Shell,UserPrincipalName,UserThemeIdentifierForO365Shell,UserType,ValidationStatus,WhenCreated,AcceptMessagesOnlyFrom,AcceptMessagesOnlyFromDLMembers,AcceptMessagesOnlyFromSendersOrMembers,AccountDisabled,AddressBookPolicy,AddressListMembership,AdminDisplayVersion,AdministrativeUnits,AggregatedMailboxGuids,Alias,AntispamBypassEnabled,ArbitrationMailbox,ArchiveDatabase,ArchiveDomain,ArchiveGuid,ArchiveName,ArchiveQuota,ArchiveRelease,ArchiveState,ArchiveStatus,ArchiveWarningQuota,AuditAdmin,AuditDelegate,AuditEnabled,AuditLogAgeLimit,AuditOwner,AuditStorageEndTimeUTC,AuditStorageStartTimeUTC,AuditStorageState,BypassModerationFromSendersOrMembers,CalendarLoggingQuota,CalendarRepairDisabled,CalendarVersionStoreDisabled,CustomAttribute1,CustomAttribute10,CustomAttribute11,CustomAttribute12,CustomAttribute13,CustomAttribute14,CustomAttribute15,CustomAttribute2,CustomAttribute3,CustomAttribute4,CustomAttribute5,CustomAttribute6,CustomAttribute7,CustomAttribute8,CustomAttribute9,Database,DataEncryptionPolicy,DefaultPublicFolderMailbox,DeliverToMailboxAndForward,DisabledArchiveDatabase,DisabledArchiveGuid,DisabledMailboxLocations,DisplayName,DistinguishedName,DowngradeHighPriorityMessagesEnabled,EffectivePublicFolderMailbox,EmailAddresses,EmailAddressPolicyEnabled,EndDateForRetentionHold,ExchangeGuid,ExchangeSecurityDescriptor,ExchangeUserAccountControl,ExchangeVersion,ExtensionCustomAttribute1,ExtensionCustomAttribute2,ExtensionCustomAttribute3,ExtensionCustomAttribute4,ExtensionCustomAttribute5,Extensions,ExternalDirectoryObjectId,ExternalOofOptions,ForwardingAddress,ForwardingSmtpAddress,GeneratedOfflineAddressBooks,GrantSendOnBehalfTo,Guid,HasPicture,HasSnackyAppData,HasSpokenName,HiddenFromAddressListsEnabled,Id,Identity,ImListMigrationCompleted,ImmutableId,IncludeInGarbageCollection,InPlaceHolds,IsDirSynced,IsExcludedFromServingHierarchy,IsHierarchyReady,IsHierarchySyncEnabled,IsInactiveMailbox,IsLinked,IsMachineToPersonTextMessagingEnabled,IsMailboxEnabled,IsPersonToPersonTextMessagingEnabled,IsResource,IsRootPublicFolderMailbox,IsShared,IsSoftDeletedByDisable,IsSoftDeletedByRemove,IssueWarningQuota,IsValid,JournalArchiveAddress,Languages,LastExchangeChangedTime,LegacyExchangeDN,LinkedMasterAccount,LitigationHoldDate,LitigationHoldDuration,LitigationHoldEnabled,LitigationHoldOwner,MailboxContainerGuid,MailboxLocations,MailboxMoveBatchName,MailboxMoveFlags,MailboxMoveRemoteHostName,MailboxMoveSourceMDB,MailboxMoveStatus,MailboxMoveTargetMDB,MailboxPlan,MailboxProvisioningConstraint,MailboxProvisioningPreferences,MailboxRelease,MailTip,MailTipTranslations,ManagedFolderMailboxPolicy,MaxBlockedSenders,MaxReceiveSize,MaxSafeSenders,MaxSendSize,MessageCopyForSendOnBehalfEnabled,MessageCopyForSentAsEnabled,MessageTrackingReadStatusEnabled,MicrosoftOnlineServicesID,ModeratedBy,ModerationEnabled,Name,NetID,ObjectCategory,ObjectClass,ObjectState,Office,OfflineAddressBook,OrganizationalUnit,OrganizationId,OriginatingServer,PersistedCapabilities,PoliciesExcluded,PoliciesIncluded,PrimarySmtpAddress,ProhibitSendQuota,ProhibitSendReceiveQuota,ProtocolSettings,QueryBaseDN,QueryBaseDNRestrictionEnabled,RecipientLimits,RecipientType,RecipientTypeDetails,ReconciliationId,RecoverableItemsQuota,RecoverableItemsWarningQuota,RejectMessagesFrom,RejectMessagesFromDLMembers,RejectMessagesFromSendersOrMembers,RemoteAccountPolicy,RemoteRecipientType,RequireSenderAuthenticationEnabled,ResetPasswordOnNextLogon,ResourceCapacity,ResourceCustom,ResourceType,RetainDeletedItemsFor,RetainDeletedItemsUntilBackup,RetentionComment,RetentionHoldEnabled,RetentionPolicy,RetentionUrl,RoleAssignmentPolicy,RoomMailboxAccountEnabled,RulesQuota,SamAccountName,SCLDeleteEnabled,SCLDeleteThreshold,SCLJunkEnabled,SCLJunkThreshold,SCLQuarantineEnabled,SCLQuarantineThreshold,SCLRejectEnabled,SCLRejectThreshold,SendModerationNotifications,ServerLegacyDN,ServerName,SharingPolicy,SiloName,SimpleDisplayName,SingleItemRecoveryEnabled,SKUAssigned,SourceAnchor,StartDateForRetentionHold,StsRefreshTokensValidFrom,ThrottlingPolicy,UMDtmfMap,UMEnabled,UnifiedMailbox,UsageLocation,UseDatabaseQuotaDefaults,UseDatabaseRetentionDefaults,UserCertificate,UserPrincipalName,UserSMimeCertificate,WhenChanged,WhenChangedUTC,WhenCreated,WhenCreatedUTC,WhenMailboxCreated,WhenSoftDeleted,WindowsEmailAddress,WindowsLiveID" },

//Special rule for Web application
{ "WebUI_GenerationUserRule",          "GivenName,Initials,Surname,Ticket,DisplayName,SamAccountName,UserPrincipalName,Description," +
                                                    "FullName,MailPrefix,MailSuffix,UserPrincipalNameSuffix,CreateOption,UserComment,"+
                                                        "Department,Office,Title,CustomAttr1,CustomAttr2,CustomAttr3,CustomAttr4,CustomAttr5,CustomAttr6,CustomAttr7,CustomAttr8,CustomAttr9,CustomAttr10,"+
                                                        "CustomAttr11,CustomAttr12,CustomAttr13,CustomAttr14,CustomAttr15,CustomAttr16,CustomAttr17,CustomAttr18,CustomAttr19,CustomAttr20,"+
                                                        "CyverexAdminUnitName,CyverexInitiator,CyverexShortDate,CyverexMediumDate,CyverexFullDate,CyverexDateTimeShort,CyverexDateTimeMedium,CyverexDateTimeZ"},

{ "WebUI_GenerationUserRuleOffice",    "GivenName,Surname,Ticket,DisplayName,UserPrincipalName,Description,FullName,MailPrefix,MailSuffix,UserPrincipalNameSuffix,"+
                                                    "CreateOption,UserComment,"+
                                                        "Department,Office,Title,CustomAttr1,CustomAttr2,CustomAttr3,CustomAttr4,CustomAttr5,CustomAttr6,CustomAttr7,CustomAttr8,CustomAttr9,CustomAttr10,CustomAttr11,"+
                                                        "CustomAttr12,CustomAttr13,CustomAttr14,CustomAttr15,"+
                                                        "CyverexAdminUnitName,CyverexInitiator,CyverexShortDate,CyverexMediumDate,CyverexFullDate,CyverexDateTimeShort,CyverexDateTimeMedium,CyverexDateTimeZ"},

{ "WebUI_GenerationContactRuleOffice", "GivenName,Initials,Surname,Ticket,DisplayName,UserComment,"+
                                                        "Department,Office,Title,CustomAttr1,CustomAttr2,CustomAttr3,CustomAttr4,CustomAttr5,CustomAttr6,CustomAttr7,CustomAttr8,CustomAttr9,CustomAttr10,CustomAttr11,CustomAttr12,"+
                                                        "CustomAttr13,CustomAttr14,CustomAttr15,"+
                                                        "CyverexAdminUnitName,CyverexInitiator,CyverexShortDate,CyverexMediumDate,CyverexFullDate,CyverexDateTimeShort,CyverexDateTimeMedium,CyverexDateTimeZ"},

{ "WebUI_PendingColumns",              "State,Title,Target,Initiator,Assigned To,Due date,Last Updated,Updated By,Update Comment,Creation Timestamp,Initiator Comment"},

// Get Cyverex Graph cahced resources
{ "GetCGraphResource_directoryRoles",  "Teams Administrator,Directory Synchronization Accounts,Application Administrator,Application Developer,Global Administrator,Security Administrator,Directory Readers,Billing Administrator,Conditional Access Administrator,Password Administrator,Partner Tier2 Support,Privileged Role Administrator,Teams Communications Support Specialist,Azure AD Joined Device Local Administrator,Power BI Administrator,Service Support Administrator,Device Users,Message Center Reader,Compliance Administrator,Customer LockBox Access Approver,Teams Communications Administrator,User Administrator,Reports Reader,Teams Communications Support Engineer,Security Reader,Partner Tier1 Support,Cloud Application Administrator,Guest Inviter,Directory Writers,Intune Administrator,Global Reader,Workplace Device Join,Dynamics 365 Administrator,License Administrator,Helpdesk Administrator,Device Managers,Device Join,Exchange Administrator,SharePoint Administrator,Skype for Business Administrator"}
        };

        ///////////////////////////////////////////////////
        // For commands in user get tools, get parameters
        //
        private static Dictionary<string, string> _adUtilsCommands = new Dictionary<string, string>()
        {
            { "WIState", "$hashWiType=@{};$tmp=((host).PrivateData.GetWorkItemType() | %{$hashWiType[$_.Id]=$_.Val;}); (host).PrivateData.GetWorkItemState() | %{$out=@()}{$out+=($_.Id+'~'+$_.Val+\" ($($hashWiType[$_.Tag]))\");}{[string]::Join(\",\",$out)}" }
            ,{ "WIType", "(host).PrivateData.GetWorkItemType() | %{$out=@()}{$out+=($_.Id+'~'+$_.Val);}{[string]::Join(\",\",$out)}"}
        };

        /// <summary>
        /// Maps an Active Directory type name to a script that returns its property names as one
        /// comma-joined string. Each script asks GetAttributesBySchema for the schema attributes of
        /// one object class and fetches a single object of that class with all properties. It
        /// collects that object's Property member names into $out, and the ForEach-Object end block
        /// appends the schema attributes not already present. Example: a sample user exposing
        /// Name,SID with schema attributes Name,mail yields "Name,SID,mail". The session must
        /// define $defaultParams, because every script passes it and splats it.
        /// </summary>
        private static Dictionary<string, string> _adParamCommands = new Dictionary<string, string>()
        {
            { "Microsoft.ActiveDirectory.Management.ADComputer", "$allAttr=(GetAttributesBySchema \"computer\" $defaultParams);" +
                "Get-ADComputer -ResultSetSize 1 -LDAPFilter \"(objectClass=computer)\" -Properties * @defaultParams | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{ ($allAttr | %{ if(-not ($out -contains $_)){ $out+= $_}});[string]::Join(\",\",$out) }"},
            { "Microsoft.ActiveDirectory.Management.ADObject", "$allAttr=(GetAttributesBySchema \"contact\" $defaultParams);" +
              "Get-ADObject -ResultSetSize 1 -LDAPFilter \"(objectClass=contact)\" -Properties * @defaultParams | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{ ($allAttr | %{ if(-not ($out -contains $_)){ $out+= $_}});[string]::Join(\",\",$out)}"},
            { "Microsoft.ActiveDirectory.Management.ADUser", "$allAttr=(GetAttributesBySchema \"user\" $defaultParams);" +
                "Get-ADUser -ResultSetSize 1 -LDAPFilter \"(objectClass=user)\" -Properties * @defaultParams | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{ ($allAttr | %{ if(-not ($out -contains $_)){ $out+= $_}});[string]::Join(\",\",$out)}"},
            { "Microsoft.ActiveDirectory.Management.ADGroup", "$allAttr=(GetAttributesBySchema \"group\" $defaultParams);$allAttr=(GetAttributesBySchema \"group\" $defaultParams);" +
                "Get-ADGroup -ResultSetSize 1 -LDAPFilter \"(objectClass=group)\" -Properties * @defaultParams | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{ ($allAttr | %{ if(-not ($out -contains $_)){ $out+= $_}});[string]::Join(\",\",$out)}"},
            { "Microsoft.ActiveDirectory.Management.ADOrganizationalUnit", "$allAttr=(GetAttributesBySchema \"organizationalUnit\" $defaultParams);" +
                "Get-ADOrganizationalUnit -ResultSetSize 1 -LDAPFilter \"(objectClass=organizationalUnit)\" -Properties * @defaultParams | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{ ($allAttr | %{ if(-not ($out -contains $_)){ $out+= $_}});[string]::Join(\",\",$out)}"},
            { "Microsoft.ActiveDirectory.Management.ADOrganizationalPerson", "$allAttr=(GetAttributesBySchema \"organizationalPerson\" $defaultParams);[string]::Join(\",\",$allAttr)"}
        };


        /// <summary>
        /// Maps a type or lookup key to a script that returns one comma-joined string. Type-name
        /// keys fetch one object and list its Property member names. The Get keys list the Name,
        /// Identity, DisplayName or Value of every object returned, so retention policies A and B
        /// yield "A,B". The Cs entries return an empty string unless $Office365_UseLyncOnline
        /// equals "1" and $Office365DoNoConnect is not $True. An unset $Office365DoNoConnect is
        /// $null, which differs from $True, so it does not block them.
        /// </summary>
        private static Dictionary<string, string> _office365ParamCommands = new Dictionary<string, string>()
        {
            { "Microsoft.Online.Administration.User",
                  "Get-MsolUser -MaxResults 1  | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "Microsoft.Online.Administration.Contact",
                  "Get-MsolContact -MaxResults 1  | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "Microsoft.Online.Administration.Mail.Contact",
                  "Get-Contact -ResultSize 1  | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "Microsoft.Online.Administration.Group",
                  "Get-MsolGroup -MaxResults 1  | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "Deserialized.Microsoft.Exchange.Data.Directory.Management.Mailbox",
                  "Get-Mailbox -ResultSize 1 | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "Deserialized.Microsoft.Exchange.Data.Directory.Management.DistributionGroup",
                  "Get-DistributionGroup -ResultSize 1 | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetRetentionPolicy",
                  "Get-RetentionPolicy | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetOwaMailboxPolicy",
                  "Get-OwaMailboxPolicy | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetMobileDeviceMailboxPolicy",
                  "Get-MobileDeviceMailboxPolicy | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetCsAudioConferencingProvider",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsAudioConferencingProvider | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},

            { "GetCGraphResource_directoryRoles",
                  "Get-CGraphResource directoryRoles -Beta | %{$out=@()}{$out+=$_.DisplayName}{[string]::Join(\",\",$out)}"},
            { "GetCsOnlineVoicemailPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsOnlineVoicemailPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsMeetingPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsMeetingPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsMessagingPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsMessagingPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsMeetingBroadcastPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsMeetingBroadcastPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsAppPermissionPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsAppPermissionPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsAppSetupPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsAppSetupPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsCallParkPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsCallParkPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsCallingPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsCallingPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsCallingLineIdentityPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsCallingLineIdentity | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsChannelsPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsChannelsPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTenantDialPlanPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTenantDialPlan | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsOnlineVoiceRoutingPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsOnlineVoiceRoutingPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsUpgradePolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsUpgradePolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsEmergencyCallingPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsEmergencyCallingPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsEmergencyCallRoutingPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsEmergencyCallRoutingPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsFeedbackPolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsFeedbackPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsIPPhonePolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsIPPhonePolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsTeamsVideoInteropServicePolicy",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsTeamsVideoInteropServicePolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsOnlineTelephoneNumberCountry",
                  "if($Office365_UseLyncOnline -eq \"1\" -and $Office365DoNoConnect -ne $True){ Get-CsOnlineTelephoneNumberCountry | %{$out=@()}{$out+=$_.Value}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetAuthenticationPolicy",
                  "if($Office365DoNoConnect -ne $True){ Get-AuthenticationPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"},
            { "GetCsExternalAccessPolicy",
                  "if($Office365DoNoConnect -ne $True){ Get-CsExternalAccessPolicy | %{$out=@()}{$out+=$_.Identity}{[string]::Join(\",\",$out)} }else{ \"\" }"}
        };


        /// <summary>
        /// On-premises Exchange counterpart of the Office 365 table, built on the Get-OnPrem cmdlet
        /// names. Type-name keys fetch one object and list its Property member names; the other
        /// keys list the Name of every object returned. GetMailboxDatabase wraps a single server
        /// result in an array so the pipeline always iterates, then asks each server for its
        /// databases. Servers S1 holding D1,D2 and S2 holding D3 yield "D1,D2,D3". Names are joined
        /// as returned, with no sorting or deduplication, and no session variable gates these
        /// scripts.
        /// </summary>
        private static Dictionary<string, string> _onPremExchParamCommands = new Dictionary<string, string>()
        {
            // On-Prem Exchange
            { "Microsoft.Exchange.Data.Directory.Management.Mailbox",
                  "Get-OnPremMailbox -ResultSize 1  | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "Microsoft.Exchange.Data.Directory.Management.DistributionGroup",
                  "Get-OnPremDistributionGroup -ResultSize 1  | Get-Member | where {$_.MemberType -eq \"Property\"} | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetMailboxServer", "Get-OnPremMailboxServer | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetMailboxDatabase", "$ret=Get-OnPremMailboxServer;if(-not($ret -is [Array])){$ret=@($ret)}; $ret | %{Get-OnPremMailboxDatabase -Server $_.Name} | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetOnPremRetentionPolicy", "Get-OnPremRetentionPolicy | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetOnPremOwaMailboxPolicy", "Get-OnPremOwaMailboxPolicy | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetOnPremMobileDeviceMailboxPolicy", "Get-OnPremMobileDeviceMailboxPolicy | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"},
            { "GetOnPremUMMailboxPolicy", "Get-OnPremUMMailboxPolicy | %{$out=@()}{$out+=$_.Name}{[string]::Join(\",\",$out)}"}
        };

        /// <summary>
        /// On-premises Lync table. GetOnPremCsPool lists pool Fqdn values. Every other entry lists
        /// identities and strips a leading "Tag:" by splitting on colons and keeping the second
        /// piece, so "Tag:Sales" becomes "Sales" while "Global" passes through unchanged. An
        /// identity with more colons, such as "Tag:a:b", is cut to "a". The .NET StartsWith called
        /// with one string argument is case-sensitive, so "tag:Sales" would keep its prefix.
        /// </summary>
        private static Dictionary<string, string> _onPremLyncParamCommands = new Dictionary<string, string>()
        {
            // On-Prem Lync: Skype
            { "GetOnPremCsPool", "Get-OnPremCsPool | %{$out=@()}{$out+=$_.Fqdn}{[string]::Join(\",\",$out)}"},

            { "GetOnPremCsArchivingPolicy", "Get-OnPremCsArchivingPolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsClientPolicy", "Get-OnPremCsClientPolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsClientVersionPolicy", "Get-OnPremCsClientVersionPolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsConferencingPolicy", "Get-OnPremCsConferencingPolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsExternalAccessPolicy", "Get-OnPremCsExternalAccessPolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsLocationPolicy", "Get-OnPremCsLocationPolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsMobilityPolicy", "Get-OnPremCsMobilityPolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsPersistentChatPolicy", "Get-OnPremCsPersistentChatPolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsPinPolicy", "Get-OnPremCsPinPolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsVoicePolicy", "Get-OnPremCsVoicePolicy | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"},
            { "GetOnPremCsDialPlan", "Get-OnPremCsDialPlan | %{$out=@()}{ $toAdd = $_.Identity; if($toAdd.StartsWith('Tag:')){$toAdd=($toAdd.Split(':'))[1]}; $out+=$toAdd }{[string]::Join(\",\",$out)}"}

        };

        //
        // For commands in user get tools, get parameters
        //////////////////////////////////////////////////

        // Sync object for static properties
        public static readonly object SyncObj = new object();

        /// <summary>
        /// Starts empty. It is public and static, so one cached value is shared by all callers and
        /// any of them can replace it. Code that reads it before any assignment gets an empty
        /// string, not null.
        /// </summary>
        public static string AdminConsentInfoCahe = string.Empty;
        /// <summary>
        /// Starts false and is shared across the process as a public static bool. Reads and writes
        /// of a bool are atomic in C#. Without a lock or volatile access, though, another thread
        /// may not see a new value promptly. A change meant to go together with the string cache
        /// above reaches other threads as a pair only when both fields are written and read under
        /// the same lock.
        /// </summary>
        public static bool AdminConsentInfoLicenseChnageCahe = false;

        // table to Domain name, executed on
        public static string DcToDomainDefault = string.Empty;

        //table to Domain name, trusted from ExecutedOn Domain
        public static string DcToDomainTrustedDefault = string.Empty;

        /// <summary>
        /// Private monitor object beside the two DcToDomain strings. Only RuleManager code can lock
        /// on it. Those strings are public fields, so a lock here orders only the code that takes
        /// it, and direct assignments from elsewhere are not held back. Assigning a string
        /// reference is atomic, so a reader never sees a half-written value, though it may see an
        /// older one.
        /// </summary>
        private static object _dcToDomainDefaultSync = new object();

        /// <summary>
        /// Starts false and is public and static, so any code can switch it on, and the change
        /// affects every RuleManager instance in the process at once.
        /// </summary>
        public static bool DebugMode = false;
        /// <summary>
        /// Starts at zero and is private, so only RuleManager code can change it. Int64 is the same
        /// type as long, so the field holds values beyond the 32-bit range without overflow.
        /// </summary>
        private static Int64 _restartOnWorkingSet = 0;

        /// <summary>
        /// Four license names, each made of parts separated by a space, a vertical bar and a space.
        /// An ordinal comparison against these entries needs exactly that spacing and casing; a
        /// name with different spacing or case will not match. The array is public and not
        /// readonly, so callers can replace it or any of its elements at run time.
        /// </summary>
        public static string[] SpecialLicenses = new [] {
            "Cyverex Software | Administrator | Enterprise",
            "Cyverex Software | Administrator | DataAccess",
            "Daltator Administrator | On-Prem Essentials",
            "Daltator | Manage Protect Suite"
        };

        /// <summary>
        /// Nine byte arrays decoded from Base64 when the type is initialized; a malformed string
        /// would throw FormatException there, surfacing as a TypeInitializationException. Readonly
        /// stops the list reference from being replaced but not Add, Remove or edits to the bytes.
        /// List&lt;byte[]&gt;.Contains compares arrays by reference, so a newly built array with
        /// the same bytes never matches. An element-wise test such as SequenceEqual against each
        /// entry is needed. The trailing numbers only count the entries.
        /// </summary>
        public static readonly List<byte[]> ProhibitedKeys = new List<byte[]>() {
            Convert.FromBase64String("ByhxJPLFJuZ55bX2w+bA8rnLQ0VY9MilJZLio9x4x9mvGDJLMhInIQ=="), // 1
            Convert.FromBase64String("BCukyprDgxA7E2m4zz45jTmMKMZwPAvNQfCwLhEaOkUHnIQDlO4KDQ=="), // 2
            Convert.FromBase64String("VIO/wOeklG0UCumhQirhxMZFs5ip1aaIkAKOy204561fVFuKeXDUBg=="), // 3
            Convert.FromBase64String("M6z0DyN7LAFgviaiJkeiiCeKmIoBukFEJ21cZqgBaAV1G0GCw5beXA=="), // 4
            Convert.FromBase64String("HBNV6laqwyJUBZsJdmh2dthfKbRYR7BQQp3EM7nlBgyAOzpxL6+34Q=="), // 5
            Convert.FromBase64String("HTKoATdg4sq9weAqqGrLK+EwjfCLiGb1Gd4mhXOjDl9PTAOStOZYFg=="), // 6
            Convert.FromBase64String("IwGFKDJ3bSNoy4aQ28kPHN0QXHCKti6aRwG/H566YwXUXxyzCK3BCQ=="), // 7
            Convert.FromBase64String("vCRT7wfvyYlJzzMMV0Z1TzYV1VdbGndPaXptHdTpRJHUnRNcW4pxgw=="), // 8
            Convert.FromBase64String("bP+OB+o2+xSk1x0/sQfGKJS58VezYiji9jKUULZ6dylJnokerNddMQ==")  // 9
        };

        // parameters split for Get parameters from WF
        private static readonly char[] splitCommaChar = new char[] { ',' };

        // dayly rules records with not unique names
        public static readonly Guid[] TmpFixDelteActionBug2168 = new[] { new Guid("d30a3b74-3586-4811-b79e-1ded26500862"), new Guid("1eb0e4d2-bd1c-4d39-b717-7a9f718e6f89"), new Guid("9a6acb17-7234-4526-a9fb-e92217c91a09") };
        /// <summary>
        /// Two fixed Guid values, parsed by the Guid constructor at type initialization, like the
        /// three in the array just above. Readonly stops the field from being reassigned but not an
        /// element from being overwritten. Array.IndexOf and LINQ Contains compare Guids by value,
        /// so a Guid parsed elsewhere from the same text matches these entries.
        /// </summary>
        public static readonly Guid[] TmpFixNewOfficeGroups = new[] { new Guid("bb35e60e-c5a3-4030-a6cd-3a7dbab44825"), new Guid("dc3f6390-37e3-4a3a-b85c-b14bb9efc203") };

        // all comannlets with UseForm
        private static List<string> _utilsForms = new List<string>();

        // Map Conderned rules CHrone-Gui Query and ListOfActionsC 
        private static Dictionary<Guid, int> ListOfRulesToRewriteActionsListOnUpdagre = new Dictionary<Guid, int>
        {
            {SharedGuids.WebQueryAdUsersRuleId, 155},
            {SharedGuids.WebQueryAdComputersRuleId, 112},
            {SharedGuids.WebQueryAdContactsRuleId, 96},
            {SharedGuids.WebQueryAdGroupsRuleId, 110},
            {SharedGuids.WebQueryAdUsersLockedoutRuleId, 105},
            {SharedGuids.WebQueryAdUsersInactiveRuleId, 105},
            {SharedGuids.WebQueryOffice365ActiveUsersRuleId, 125},
            {SharedGuids.WebQueryOffice365ExternalUsersRuleId, 60},
            {SharedGuids.WebQueryAzureGroupsRuleId, 23},
            {SharedGuids.WebQueryGroupsDistributionRuleId, 57},
            {SharedGuids.WebQueryGroupsOfficeRuleId, 58},
            {SharedGuids.WebQueryGroupsSecurityRuleId, 42},
            {SharedGuids.TeamsO365Rule, 77},
            {SharedGuids.GeneratedReportsDashboardWebQueryRuleId, 35},
            {SharedGuids.PendingTasksWebQueryRuleId, 51},
            {SharedGuids.ApprovalDashboardWebQueryRuleId, 10},
            {SharedGuids.TemporalMembershipDashboardWebQueryRuleId, 10},
            {SharedGuids.CertificationDashboardWebQueryRuleId, 33},
            { SharedGuids.Office365LicenseQuaotasDashboardWebQueryRuleId, 16},
            {SharedGuids.WebQueryTemplatesAdUsersRuleId,100 },
            {SharedGuids.MailboxSharedRuleId,22 },
            {SharedGuids.WebQueryOffice365ContactsRuleId, 35}
            
        };

        /// <summary>
        /// Holds one rule identifier with the value 30; that identifier also appears in the action
        /// rewrite map above with the value 60, and the two maps share no values. Collection
        /// initializers call Add, so listing a key twice in either map would throw
        /// ArgumentException during type initialization and leave RuleManager unusable. The integer
        /// values are stored as written and are not derived here.
        /// </summary>
        private static Dictionary<Guid, int> ListOfRulesToRewriteNameOnUpdagre = new Dictionary<Guid, int>
        {
            {SharedGuids.WebQueryOffice365ExternalUsersRuleId, 30}
        };

        #region ADSSP async

        /// <summary>
        /// Private monitor object for the ADSSP async region; it holds no data and exists only to
        /// be locked. It is a separate object from SyncObj and the cache locks, so holding it does
        /// not block threads that take those. Code that nests it with any of them must use one
        /// fixed order to avoid two threads waiting on each other.
        /// </summary>
        private static object _syncAsyncWebOp = new object();
        /// <summary>
        /// Comma separator for String.Split, holding the same single character as the other comma
        /// array in this class. Split without options keeps empty entries: "a,,b" gives three items
        /// with an empty middle one, and a trailing comma adds an empty last item. The array is not
        /// readonly, so changing its element at run time would change every split that passes it.
        /// </summary>
        private static char[] _splitAsync = new char[] { ',' };

        #endregion ADSSP async

        #region SQL-Attribute-Picker

        /// <summary>
        /// Monitor object for the SQL attribute picker cache declared next. It is public, so code
        /// in other classes can lock on it too. It is a separate object from AdCacheLock and the
        /// Graph report locks, so holding it does not block them.
        /// </summary>
        public static object LockCacheSqlPicker = new object();
        /// <summary>
        /// Maps a string key to a Hashtable. The default Dictionary comparer for strings is ordinal
        /// and case-sensitive, so keys that differ only in case are separate entries, and a null
        /// key throws ArgumentNullException. Dictionary does not allow a writer alongside other
        /// readers or writers, so changes belong under LockCacheSqlPicker. The Hashtable values are
        /// shared references, so editing one after reading it affects every holder.
        /// </summary>
        public static Dictionary<string, Hashtable> LockCacheSqlPickerCache = new Dictionary<string, Hashtable>();

        #endregion SQL-Attribute-Picker

        #region Microsoft Graph reports

        /// <summary>
        /// Monitor object for the Graph reports cache below. It is a separate object from the
        /// column list lock, so the two caches can be filled on different threads at once. Code
        /// that ever holds both locks must take them in the same order each time.
        /// </summary>
        public static object MSGraphReportsPickerCacheLock = new object();
        /// <summary>
        /// Maps a string key to a list of MsGraphReportItem. Keys compare ordinally and
        /// case-sensitively, and the indexer throws on a missing key. The stored lists are
        /// references, so a caller that modifies a list read from here changes the cached entry for
        /// everyone.
        /// </summary>
        public static Dictionary<string, List<MsGraphReportItem>> MSGraphReportsPickerCache = new Dictionary<string, List<MsGraphReportItem>>();

        /// <summary>
        /// Monitor object for the column list cache below. It is kept apart from the reports cache
        /// lock so that the two caches do not block each other.
        /// </summary>
        public static object MSGraphReportColumnListPickerCacheLock = new object();
        /// <summary>
        /// Maps a string key to a list of column names, under the same rules as the reports cache.
        /// Keys are case-sensitive and ordinal, and the indexer throws KeyNotFoundException on a
        /// missing key. Lists are shared references, so sorting or editing a returned list alters
        /// the cached copy.
        /// </summary>
        public static Dictionary<string, List<string>> MSGraphReportColumnListPickerCache = new Dictionary<string, List<string>>();

        #endregion Microsoft Graph reports

        #region Self-service-DGFix

        /// <summary>
        /// Private string-to-string map that starts empty at type load. Its initializer seeds
        /// nothing, so every entry comes from code that runs later. Add throws on a repeated key,
        /// while the indexer setter overwrites it.
        /// </summary>
        private static Dictionary<string, string> _dicDGFix = new Dictionary<string, string>();

        #endregion Self-service-DGFix

        // execution rule que list. Emty on start. Filled in processTaskTemplat
        public static List<PolicyRunContext> ExecutionRuleList = new List<PolicyRunContext>();

        // Split chars for config
        private static char[] _splitSemicolonArr = { ';' };

        /// <summary>
        /// Characters for String.Trim: newline, space, tab and carriage return. Trim removes them
        /// from both ends only, in any order and count, so "\r\n  a b \t" becomes "a b" with the
        /// inner space kept. Other whitespace, such as a non-breaking space, is not in the set and
        /// stays.
        /// </summary>
        private static char[] _trimAdditionalLines = { '\n', ' ', '\t', '\r' };
    }
}

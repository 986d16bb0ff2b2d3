/*
 * Holds the string names used for properties across the schema contracts, grouped loosely by the
 * kind of object they belong to, together with static helpers that add and strip the suffix
 * markers for delta and collection-change names. Each Make helper appends a fixed marker such as
 * "@delta", "@itemsremoved", "@itemsdded" or "@odata.type" to a base name, and the matching Is and
 * Remove helpers test for and cut off that same constant. Multi-valued text is joined and split
 * with the "; " delimiter, and GetDisplayName breaks a camel-case name into space-separated words.
 * The class holds no fields other than constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Schema.Contracts.Constants;
/// <summary>
/// Every data member is a const string, so its value is inlined into any caller compiled against
/// it, and changing a value means rebuilding those callers. Many constants share one value: "name",
/// "type", "state", "value", "default", "credential", "passphrase" and others appear several times.
/// Once a name is compared as a string, code can't tell which constant it came from. A switch that
/// lists two same-valued constants as case labels will not compile.
/// </summary>
public static class PropName
{
    /// <summary>
    /// The value starts with a capital letter, unlike most names here. An ordinal comparison treats
    /// it as different from "anr", while IsNameEqual treats the two as equal.
    /// </summary>
    public const string Anr = "Anr";
    public const string Id = "id";
    public const string ObjectPath = "objectPath";
    public const string ObjectType = "objectType";
    public const string DisplayType = "displayType";
    public const string BuiltIn = "builtIn";
    public const string OriginalId = "originalId";
    public const string OriginalObjectPath = "originalObjectPath";
    public const string VersionHistory = "versionHistory";
    public const string PersistentId = "persistentId";
    public const string SnapshotDateTime = "snapshotDateTime";
    public const string ManagedSystemId = "managedSystemId";
    public const string DeletedDateTime = "deletedDateTime";
    public const string ObjectName = "objectName";
    public const string HardDeleted = "hardDeleted";
    public const string ObjectLocations = "objectLocations";
    public const string LastState = "lastState";
    public const string ManagedSystem = "managedSystem";
    public const string Name = "name";
    public const string Description = "description";
    public const string Disabled = "disabled";
    public const string Categories = "categories";
    public const string UserCategories = "userCategories";
    public const string CreatedDateTime = "createdDateTime";
    public const string LastModifiedDateTime = "lastModifiedDateTime";
    /// <summary>
    /// SettingValue and Value further down are both "value", so either one matches the same
    /// property.
    /// </summary>
    public const string SettingValue = "value";
    public const string PreservedRecords = "preservedRecords";
    /// <summary>
    /// The value keeps its leading capital "Q". Only IsNameEqual, which ignores case, would match
    /// it against "queryTimeInterval".
    /// </summary>
    public const string QueryTimeInterval = "QueryTimeInterval";
    public const string RecordId = "recordId";
    public const string TableName = "tableName";
    public const string EntityType = "entityType";
    /// <summary>
    /// The checkpoint names map to shorter stored names: CheckpointPartitionId is "partitionId" and
    /// CheckpointJobId is "jobId". Callers must use the constant rather than build the name from
    /// the identifier.
    /// </summary>
    public const string CheckpointPartitionId = "partitionId";
    public const string CheckpointJobId = "jobId";
    /// <summary>
    /// Same value as Name, PropertyElementName and ScriptName, so all four match one property name.
    /// </summary>
    public const string CheckpointName = "name";
    public const string ManagedSystemName = "managedSystemName";
    public const string LastFullSyncDateTime = "lastFullSyncDateTime";
    public const string PrevFullSyncDateTime = "prevFullSyncDateTime";
    public const string LastSnapshotDateTime = "lastSnapshotDateTime";
    public const string Connector = "connector";
    public const string Message = "message";
    public const string RelationPattern = "relationPattern";
    public const string IgnoreServiceAccounts = "ignoreServiceAccounts";
    public const string IgnoredAccounts = "ignoredAccounts";
    public const string AdditionalFilter = "additionalFilter";
    public const string Severity = "severity";
    public const string Configured = "configured";
    /// <summary>
    /// DefaultConnector and Default share the value "default".
    /// </summary>
    public const string DefaultConnector = "default";
    public const string MentionTeam = "mentionTeam";
    public const string Team = "team";
    public const string Channel = "channel";
    public const string Recipients = "recipients";
    public const string Sender = "sender";
    public const string Credentials = "credentials";
    public const string AzureCloud = "azureCloud";
    public const string RecycleBin = "recycleBin";
    public const string State = "state";
    public const string Controllers = "controllers";
    public const string AuditEnabled = "auditEnabled";
    /// <summary>
    /// Singular "credential", shared with AzureConnectCredential and NetworkStorageCredential. It
    /// is distinct from Credentials ("credentials"), which differs by one letter and won't match
    /// it, even under IsNameEqual.
    /// </summary>
    public const string DomainCredential = "credential";
    public const string PreferredDC = "preferredDC";
    public const string PreferredGC = "preferredGC";
    public const string ConnectedDC = "connectedDC";
    public const string ConnectedGC = "connectedGC";
    public const string ForestName = "forestName";
    public const string ForestId = "forestId";
    public const string DnsHost = "dnsHost";
    public const string DistinguishedName = "distinguishedName";
    /// <summary>
    /// Same value as Disabled, so the partition flag and the general flag are the same string.
    /// </summary>
    public const string ManagedPartitionDisabled = "disabled";
    public const string DomainSid = "domainSid";
    public const string SyncServer = "syncServer";
    public const string DeletedObjects = "deletedObjects";
    /// <summary>
    /// PartitionRecycleBin equals RecycleBin ("recycleBin"), while PartitionRecycleBinEnabled is a
    /// separate name, "recycleBinEnabled".
    /// </summary>
    public const string PartitionRecycleBin = "recycleBin";
    public const string PartitionRecycleBinEnabled = "recycleBinEnabled";
    public const string PartitionNetbiosName = "netbiosName";
    public const string Partitions = "partitions";
    public const string Unmanaged = "unmanaged";
    public const string AttributeMetadata = "attributeMetadata";
    public const string LinkAttributeMetadata = "linkAttributeMetadata";
    public const string InvocationId = "invocationId";
    public const string ComputerDistinguishedName = "computerDistinguishedName";
    public const string ComputerSid = "computerSid";
    public const string SetAsPreferredDC = "setAsPreferredDC";
    public const string SetAsPreferredGC = "setAsPreferredGC";
    public const string IsGC = "isGC";
    public const string OsVersion = "osVersion";
    /// <summary>
    /// The SyncServer prefix is not part of the values: these are just "domains" and "tenant".
    /// </summary>
    public const string SyncServerDomains = "domains";
    public const string SyncServerTenant = "tenant";
    /// <summary>
    /// The identifier says scheduler, but the stored name is "scheduleSettings".
    /// </summary>
    public const string AzureConnectScheduler = "scheduleSettings";
    public const string AzureConnectCredential = "credential";
    public const string Principal = "principal";
    public const string RoleDefinition = "roleDefinition";
    public const string Condition = "condition";
    public const string Scope = "scope";
    public const string RoleName = "roleName";
    public const string ConditionVersion = "conditionVersion";
    public const string CreatedOn = "createdOn";
    public const string UpdatedOn = "updatedOn";
    public const string CreatedBy = "createdBy";
    public const string UpdatedBy = "updatedBy";
    public const string DelegatedManagedIdentityResourceId = "delegatedManagedIdentityResourceId";
    public const string AzureResourcesAdministrators = "azureResourcesAdministrators";
    public const string AzureRoleDefinitions = "azureRoleDefinitions";
    public const string AzureRoleAssignments = "azureRoleAssignments";
    /// <summary>
    /// The upper-case run in "isPIMEnabled" matters to GetDisplayName, which splits before each
    /// capital and so yields the pieces "is", "P", "I", "M", "Enabled".
    /// </summary>
    public const string TenantIsPIMEnabled = "isPIMEnabled";
    public const string TenantAadPremiumP1 = "aadPremiumP1";
    public const string TenantAadPremiumP2 = "aadPremiumP2";
    public const string UnifiedAuditLogEnabled = "unifiedAuditLogEnabled";
    public const string Password = "password";
    /// <summary>
    /// "type" is also the value of StorageType, BackupSetType, SubscriptionType and Type, so these
    /// names can't be told apart once compared.
    /// </summary>
    public const string CredentialType = "type";
    public const string ConnectedSystems = "connectedSystems";
    public const string RefreshToken = "refreshToken";
    public const string LastAcquiredDateTime = "lastAcquiredDateTime";
    /// <summary>
    /// These generic values are shared: "messages" with Messages, "errors" with StorageErrors, and
    /// "state" with State, StorageState, UserState and StrongAuthState.
    /// </summary>
    public const string CredentialsMessages = "messages";
    public const string CredentialsErrors = "errors";
    public const string CredentialsState = "state";
    /// <summary>
    /// The Storage prefix is not carried into the values ("purpose", "type", "location" and so on),
    /// which overlap with same-named properties elsewhere in the class.
    /// </summary>
    public const string StoragePurpose = "purpose";
    public const string StorageType = "type";
    public const string StorageLocation = "location";
    public const string StorageState = "state";
    public const string StorageErrors = "errors";
    public const string StorageUsedSpace = "usedSpace";
    public const string StorageCapacity = "capacity";
    public const string StorageFreeSpace = "freeSpace";
    /// <summary>
    /// FileStoragePath has the same value as Path ("path").
    /// </summary>
    public const string FileStoragePath = "path";
    public const string FileStorageServerName = "serverName";
    public const string FileStorageBackupSets = "backupSets";
    public const string FileStorageTemporary = "temporary";
    /// <summary>
    /// "hostId" and "host" here equal BackupSetHostId and BackupSetHost.
    /// </summary>
    public const string LocalFileStorageHostId = "hostId";
    public const string LocalFileStorageHost = "host";
    public const string NetworkStorageCredential = "credential";
    /// <summary>
    /// The stored name is "cloudStorage", not an "is" form. The backup-set flag further down uses
    /// yet another name, "isCloudBackup".
    /// </summary>
    public const string NetworkStorageIsCloud = "cloudStorage";
    public const string NetworkStorageUseWebApi = "useWebApi";
    // BackupSet
    public const string BackupSetBackupDatetime = "backupDateTime";
    /// <summary>
    /// As with BackupSetBackupDatetime above it, the value uses "DateTime" casing while the
    /// identifier uses "Datetime". The value is what gets matched.
    /// </summary>
    public const string BackupSetСompletionDatetime = "completionDateTime";
    public const string BackupSetSize = "size";
    public const string BackupSetAgentId = "agentId";
    public const string BackupSetAgent = "agent";
    public const string BackupSetHostId = "hostId";
    public const string BackupSetHostName = "hostName";
    public const string BackupSetHost = "host";
    public const string BackupSetStorageId = "storageId";
    public const string BackupSetStorageType = "storageType";
    public const string BackupSetBackupId = "backupId";
    public const string BackupSetStorage = "storage";
    public const string BackupSetParentBackupSetId = "parentBackupSetId";
    public const string BackupSetChainId = "chainId";
    public const string BackupSetMetadata = "metadata";
    /// <summary>
    /// A separate name from BackupSetMetadata: "compressedMetadata" and "metadata" don't match each
    /// other.
    /// </summary>
    public const string BackupSetCompressedMetadata = "compressedMetadata";
    public const string BackupSetLocation = "location";
    public const string BackupSetType = "type";
    public const string BackupSetComponents = "components";
    public const string BackupSetDomainName = "domainName";
    public const string BackupSetForestName = "forestName";
    public const string BackupSetOsVersion = "osVersion";
    public const string BackupSetPartitions = "partitions";
    /// <summary>
    /// The value has the capitals "DNS"; ControllerIsDNS below has the same value.
    /// </summary>
    public const string BackupSetIsDns = "isDNS";
    public const string BackupSetIsCloud = "isCloudBackup";
    public const string BackupSetIsTemporary = "isTemporary";
    public const string BackupSetAgentVersion = "agentVersion";
    public const string BackupSetIsEncrypted = "isEncrypted";
    /// <summary>
    /// "passphrase" is also the value of RestoreSettingsPassPhrase and BackupPlanPassphrase.
    /// </summary>
    public const string BackupSetPassPhrase = "passphrase";
    public const string ControllerCollectionDateTime = "collectionDateTime";
    /// <summary>
    /// The identifier reads BackupId, but the stored name is "backupSetId". That differs from
    /// BackupSetBackupId ("backupId").
    /// </summary>
    public const string ControllerBackupId = "backupSetId";
    public const string ControllerOsVersion = "osVersion";
    public const string ControllerInvocationId = "invocationId";
    public const string ControllerSiteName = "siteName";
    public const string ControllerComputerDistinguishedName = "computerDistinguishedName";
    public const string ControllerForestName = "forestName";
    public const string ControllerDomainName = "domainName";
    public const string ControllerIsGC = "isGC";
    public const string ControllerIsRODC = "isRODC";
    public const string ControllerIsDNS = "isDNS";
    public const string ControllerLastSnapshot = "lastSnapshot";
    public const string ControllerFsmoRoles = "fsmoRoles";
    public const string ControllerOsName = "osName";
    public const string ControllerIpAddress = "ipAddress";
    public const string ControllerHostInfo = "hostInfo";
    /// <summary>
    /// Same value as ControllerCollectionDateTime ("collectionDateTime").
    /// </summary>
    public const string ForestCollectionDateTime = "collectionDateTime";
    public const string AccountProfileElements = "profileElements";
    public const string AccountPhoto = "photo";
    public const string AccountExternalId = "externalId";
    public const string AccountSourceType = "sourceType";
    public const string AccountSourceId = "sourceId";
    public const string ProfileElementAccountId = "accountId";
    /// <summary>
    /// "credentials" is also the value of Credentials and CloudSubscriptionCredentials.
    /// </summary>
    public const string ManagedHostCredentials = "credentials";
    public const string LicenseData = "licenseData";
    public const string LicenseLimits = "licenseLimits";
    /// <summary>
    /// The Subscription prefix is dropped in these values: "type", "status", "statusDetails",
    /// "message" and "key". Three of them equal Type, Message and SyncJobErrorMessage.
    /// </summary>
    public const string SubscriptionType = "type";
    public const string SubscriptionStatus = "status";
    public const string SubscriptionStatusDetails = "statusDetails";
    public const string SubscriptionMessage = "message";
    public const string SubscriptionKey = "key";
    public const string LastReportDateTime = "lastReportDateTime";
    public const string ExpirationDateTime = "expirationDateTime";
    public const string IssuedDateTime = "issuedDateTime";
    public const string LicenseParameters = "licenseParameters";
    public const string ProductId = "productId";
    public const string TargetType = "targetType";
    /// <summary>
    /// "advancedFilter" and Filter ("filter") are distinct names.
    /// </summary>
    public const string AdvancedFilter = "advancedFilter";
    public const string Expression = "expression";
    public const string Default = "default";
    public const string OrderBy = "orderBy";
    public const string OrderDirection = "orderDirection";
    /// <summary>
    /// The stored name is just "shared".
    /// </summary>
    public const string QueryShared = "shared";
    public const string QueryAlertRules = "alertRules";
    public const string QueryReportingJobs = "reportingJobs";
    // Query Results
    public const string QueryResults = "queryResults";
    /// <summary>
    /// The pre- and post-execution action names are separate strings with no shared suffix, so no
    /// helper below relates them.
    /// </summary>
    public const string QueryPreExecutionActions = "preExecutionActions";
    public const string QueryPostExecutionActions = "postExecutionActions";
    /// <summary>
    /// ObjectCreatedBy shares "createdBy" with CreatedBy. ObjectModifiedBy is "modifiedBy", which
    /// differs from LastModifiedBy at the end of the class.
    /// </summary>
    public const string ObjectCreatedBy = "createdBy";
    public const string ObjectModifiedBy = "modifiedBy";
    /// <summary>
    /// "templateId" is also the value of SyncJobTemplateId.
    /// </summary>
    public const string TemplateId = "templateId";
    public const string OriginalTemplate = "originalTemplate";
    public const string Version = "version";
    public const string ShowEmptyInitiators = "showEmptyInitiators";
    public const string ExcludeServiceAccounts = "excludeServiceAccounts";
    public const string ContentType = "contentType";
    /// <summary>
    /// Same value as BackupSetSize ("size").
    /// </summary>
    public const string Size = "size";
    /// <summary>
    /// The stored name is "format", without the Report prefix.
    /// </summary>
    public const string ReportFormat = "format";
    public const string ReportExported = "exported";
    public const string ReportOwnerId = "ownerId";
    public const string Reports = "reports";
    public const string SavedQuery = "savedQuery";
    public const string DeclaredStructuralProperties = "declaredStructuralProperties";
    public const string StructuralProperties = "structuralProperties";
    public const string FullName = "fullName";
    public const string DeclaredNavigationProperties = "declaredNavigationProperties";
    public const string NavigationProperties = "navigationProperties";
    public const string Operations = "operations";
    public const string TransitiveBaseTypes = "transitiveBaseTypes";
    /// <summary>
    /// In these values the word order differs from the identifiers: EffectiveTypeAnnotations is
    /// "typeEffectiveAnnotations", and likewise for property, navigation and operation.
    /// EffectiveAnnotations alone is "effectiveAnnotations".
    /// </summary>
    public const string EffectiveTypeAnnotations = "typeEffectiveAnnotations";
    public const string EffectivePropertyAnnotations = "propertyEffectiveAnnotations";
    public const string EffectiveNavigationAnnotations = "navigationEffectiveAnnotations";
    public const string EffectiveOperationAnnotations = "operationEffectiveAnnotations";
    public const string EffectiveAnnotations = "effectiveAnnotations";
    public const string DeclaringTypeId = "declaringTypeId";
    public const string ParentId = "parentId";
    public const string FullExecutionPath = "fullExecutionPath";
    public const string EnableChangeTracking = "enableChangeTracking";
    public const string DisableChangeTracking = "disableChangeTracking";
    public const string CreatedOriginalId = "createdOriginalId";
    public const string Added = "added";
    public const string Removed = "removed";
    public const string LinkType = "linkType";

    public const string Entry = "entry";
    public const string JsonBlob = "jsonBlob";
    public const string Filter = "filter";
    public const string DisplayName = "displayName";
    public const string GivenName = "givenName";
    public const string Surname = "surname";
    /// <summary>
    /// UserState is another "state", equal to State.
    /// </summary>
    public const string UserState = "state";
    public const string Subject = "subject";
    public const string Topic = "topic";
    public const string OnPremisesSyncEnabled = "onPremisesSyncEnabled";
    public const string OnPremisesLastSyncDateTime = "onPremisesLastSyncDateTime";
    public const string OnPremisesImmutableId = "onPremisesImmutableId";
    public const string OnPremisesExtensionAttributes = "onPremisesExtensionAttributes";
    public const string OnPremisesSecurityIdentifier = "onPremisesSecurityIdentifier";
    public const string OnPremisesDistinguishedName = "onPremisesDistinguishedName";
    public const string DeviceId = "deviceId";
    public const string AssignedLicenses = "assignedLicenses";
    public const string AssignedPlans = "assignedPlans";
    public const string AssignedMS365Apps = "assignedMS365Apps";
    public const string AssignedMS365Licenses = "assignedMS365Licenses";
    public const string Service = "service";
    public const string CapabilityStatus = "capabilityStatus";
    public const string ServicePlanId = "servicePlanId";
    public const string UsageLocation = "usageLocation";
    public const string ResourceProvisioningOptions = "resourceProvisioningOptions";
    public const string Channels = "channels";
    /// <summary>
    /// Same value as CredentialsMessages ("messages").
    /// </summary>
    public const string Messages = "messages";
    public const string MailFolders = "mailFolders";
    public const string SkuId = "skuId";
    public const string SkuPartNumber = "skuPartNumber";
    public const string DisabledPlans = "disabledPlans";
    public const string LicenseDetails = "licenseDetails";
    public const string ServicePlans = "servicePlans";
    public const string ServicePlanName = "servicePlanName";
    public const string ProvisioningStatus = "provisioningStatus";
    public const string AppliesTo = "appliesTo";
    public const string Attachments = "attachments";
    public const string FilesFolder = "filesFolder";
    public const string Summary = "summary";
    public const string Members = "members";
    public const string ScopedRoleMembers = "scopedRoleMembers";
    /// <summary>
    /// "member" and "members" (Members) are different names, and no helper maps one to the other.
    /// </summary>
    public const string Member = "member";
    public const string MemberOf = "memberOf";
    public const string Manager = "manager";
    public const string ManagedBy = "managedBy";
    public const string Owners = "owners";
    public const string PwdLastSet = "pwdLastSet";
    public const string ThumbnailPhoto = "thumbnailPhoto";
    public const string LockoutTime = "lockoutTime";
    public const string AdminCount = "adminCount";
    /// <summary>
    /// The value starts with a lower-case "n" followed by capitals. GetDisplayName would split it
    /// into "n", "T", "Security", "Descriptor" before passing each piece through Pascalize.
    /// </summary>
    public const string NTSecurityDescriptor = "nTSecurityDescriptor";
    public const string IsDeleted = "isDeleted";
    public const string IsRecycled = "isRecycled";
    public const string AccountEnabled = "accountEnabled";
    public const string GroupTypes = "groupTypes";
    public const string Visibility = "visibility";
    public const string Classification = "classification";
    public const string MailEnabled = "mailEnabled";
    public const string SecurityEnabled = "securityEnabled";
    public const string MailNickname = "mailNickname";
    public const string Mail = "mail";
    public const string ProxyAddresses = "proxyAddresses";
    public const string SyncStatus = "syncStatus";
    public const string Teams = "teams";
    public const string RoleTemplateId = "roleTemplateId";
    public const string IsBuiltIn = "isBuiltIn";
    public const string ResourceDisplayName = "resourceDisplayName";
    public const string PrincipalDisplayName = "principalDisplayName";
    public const string CreationTimestamp = "creationTimestamp";
    public const string AppRoles = "appRoles";
    public const string AllowedMemberTypes = "allowedMemberTypes";
    public const string Origin = "origin";
    public const string PrincipalId = "principalId";
    public const string PrincipalType = "principalType";
    public const string AppRoleId = "appRoleId";
    public const string ResourceId = "resourceId";
    public const string PasswordProfile = "passwordProfile";
    public const string CreationType = "creationType";
    public const string UserType = "userType";
    public const string IsArchived = "isArchived";
    public const string InternalId = "internalId";
    public const string TeamsStatus = "teamsStatus";
    public const string DiscoverySettings = "discoverySettings";
    public const string ShowInTeamsSearchAndSuggestions = "showInTeamsSearchAndSuggestions";
    public const string MembershipType = "membershipType";
    public const string Group = "group";
    /// <summary>
    /// Equal to SettingValue ("value").
    /// </summary>
    public const string Value = "value";
    public const string IsEnabled = "isEnabled";
    /// <summary>
    /// Equal to CredentialType, StorageType, BackupSetType and SubscriptionType ("type").
    /// </summary>
    public const string Type = "type";
    public const string RoleId = "roleId";
    public const string AdministrativeUnitId = "administrativeUnitId";
    public const string RoleMemberInfo = "roleMemberInfo";

    /// <summary>
    /// The values spell "oauth2" in lower case, while the identifiers use "OAuth2". Only a
    /// case-ignoring comparison such as IsNameEqual treats the two spellings as equal.
    /// </summary>
    public const string OAuth2PermissionGrants = "oauth2PermissionGrants";
    public const string OAuth2PermissionScopes = "oauth2PermissionScopes";
    public const string PublishedPermissionScopes = "publishedPermissionScopes";
    public const string ResourceSpecificApplicationPermissions = "resourceSpecificApplicationPermissions";
    public const string KeyCredentials = "keyCredentials";
    public const string PasswordCredentials = "passwordCredentials";
    public const string FederatedIdentityCredentials = "federatedIdentityCredentials";
    public const string AppDisplayName = "appDisplayName";
    public const string RedirectUriSettings = "redirectUriSettings";
    public const string RedirectUris = "redirectUris";
    /// <summary>
    /// The identifier says RedirectUri, but the stored name is just "uri". RedirectUris is
    /// "redirectUris".
    /// </summary>
    public const string RedirectUri = "uri";
    public const string Api = "api";
    public const string AppId = "appId";
    public const string ApplicationTemplateId = "applicationTemplateId";
    public const string Certification = "certification";
    public const string DefaultRedirectUri = "defaultRedirectUri";
    public const string DisabledByMicrosoftStatus = "disabledByMicrosoftStatus";
    public const string GroupMembershipClaims = "groupMembershipClaims";
    public const string IdentifierUris = "identifierUris";
    public const string Info = "info";
    public const string IsDeviceOnlyAuthSupported = "isDeviceOnlyAuthSupported";
    public const string IsFallbackPublicClient = "isFallbackPublicClient";
    public const string Logo = "logo";
    public const string OptionalClaims = "optionalClaims";
    public const string ParentalControlSettings = "parentalControlSettings";
    public const string PublicClient = "publicClient";
    public const string PublisherDomain = "publisherDomain";
    public const string RequestSignatureVerification = "requestSignatureVerification";
    public const string RequiredResourceAccess = "requiredResourceAccess";
    public const string SamlMetadataUrl = "samlMetadataUrl";
    public const string ServiceManagementReference = "serviceManagementReference";
    public const string ServicePrincipalLockConfiguration = "servicePrincipalLockConfiguration";
    public const string SignInAudience = "signInAudience";
    public const string Spa = "spa";
    public const string Tags = "tags";
    public const string TokenEncryptionKeyId = "tokenEncryptionKeyId";
    public const string UniqueName = "uniqueName";
    public const string VerifiedPublisher = "verifiedPublisher";
    public const string Web = "web";
    public const string Windows = "windows";
    public const string TermsOfServiceUrl = "termsOfServiceUrl";
    public const string SupportUrl = "supportUrl";
    public const string PrivacyStatementUrl = "privacyStatementUrl";
    public const string MarketingUrl = "marketingUrl";
    public const string LogoUrl = "logoUrl";
    public const string KnownClientApplications = "knownClientApplications";
    public const string PreAuthorizedApplications = "preAuthorizedApplications";
    public const string AcceptMappedClaims = "acceptMappedClaims";
    public const string RequestedAccessTokenVersion = "requestedAccessTokenVersion";
    public const string PermissionIds = "permissionIds";
    public const string Permissions = "permissions";
    public const string ServicePrincipalNames = "servicePrincipalNames";
    public const string ResourceAppId = "resourceAppId";
    public const string ResourceAccess = "resourceAccess";
    /// <summary>
    /// Names in this group carry the "va_" prefix, which keeps them apart from the plain names. For
    /// example, VaRequiredResourceAccess is "va_requiredResourceAccess", while
    /// RequiredResourceAccess is "requiredResourceAccess".
    /// </summary>
    public const string VaSamAccountType = "va_samAccountType";
    public const string VaGroupScope = "va_groupScope";
    public const string VaGroupCategory = "va_groupCategory";
    public const string VaTrustAttributes = "va_trustAttributes";
    public const string VaTrustDirection = "va_trustDirection";
    public const string VaTrustType = "va_trustType";
    public const string VaPermissionGrants = "va_permissionGrants";
    /// <summary>
    /// A separate name from VaPermissionGrants: "va_permissionGrantsNavigation" does not end in any
    /// of the markers the helpers recognise.
    /// </summary>
    public const string VaPermissionGrantsNavigation = "va_permissionGrantsNavigation";
    public const string VaRequiredResourceAccess = "va_requiredResourceAccess";
    public const string VaOAuth2PermissionScopes = "va_oauth2PermissionScopes";
    public const string VaAcceptMappedClaims = "va_acceptMappedClaims";
    public const string VaKnownClientApplications = "va_knownClientApplications";
    public const string VaPreAuthorizedApplications = "va_preAuthorizedApplications";
    public const string VaRequestedAccessTokenVersion = "va_requestedAccessTokenVersion";

    /// <summary>
    /// The plain condition names in this block have "va_" counterparts in the Cap block below, and
    /// the two sets never compare equal.
    /// </summary>
    public const string Conditions = "conditions";
    public const string Applications = "applications";
    public const string IncludeApplications = "includeApplications";
    public const string ExcludeApplications = "excludeApplications";
    public const string IncludeAuthenticationContextClassReferences = "includeAuthenticationContextClassReferences";
    public const string IncludeUserActions = "includeUserActions";
    public const string Users = "users";
    public const string IncludeUsers = "includeUsers";
    public const string ExcludeUsers = "excludeUsers";
    public const string IncludeGuestsOrExternalUsers = "includeGuestsOrExternalUsers";
    public const string ExcludeGuestsOrExternalUsers = "excludeGuestsOrExternalUsers";
    public const string IncludeGroups = "includeGroups";
    public const string ExcludeGroups = "excludeGroups";
    public const string IncludeRoles = "includeRoles";
    public const string ExcludeRoles = "excludeRoles";
    public const string ClientApplications = "clientApplications";
    public const string ExcludeServicePrincipals = "excludeServicePrincipals";
    public const string IncludeServicePrincipals = "includeServicePrincipals";
    public const string ClientAppTypes = "clientAppTypes";
    public const string Devices = "devices";
    public const string Platforms = "platforms";
    public const string ExcludeDevices = "excludeDevices";
    public const string ExcludeDeviceStates = "excludeDeviceStates";
    public const string IncludeDevices = "includeDevices";
    public const string IncludeDeviceStates = "includeDeviceStates";
    public const string DeviceFilter = "deviceFilter";
    public const string Locations = "locations";
    public const string ExcludeLocations = "excludeLocations";
    public const string IncludeLocations = "includeLocations";
    public const string UserRiskLevels = "userRiskLevels";
    public const string SignInRiskLevels = "signInRiskLevels";
    public const string IncludePlatforms = "includePlatforms";
    public const string ExcludePlatforms = "excludePlatforms";
    public const string GrantControls = "grantControls";
    public const string BuiltInControls = "builtInControls";
    public const string CustomAuthenticationFactors = "customAuthenticationFactors";
    public const string Operator = "operator";
    public const string TermsOfUse = "termsOfUse";
    public const string Agreements = "agreements";
    public const string SessionControls = "sessionControls";
    public const string ApplicationEnforcedRestrictions = "applicationEnforcedRestrictions";
    public const string CloudAppSecurity = "cloudAppSecurity";
    public const string ContinuousAccessEvaluation = "continuousAccessEvaluation";
    public const string PersistentBrowser = "persistentBrowser";
    public const string SignInFrequency = "signInFrequency";
    public const string DisableResilienceDefaults = "disableResilienceDefaults";
    public const string ExternalTenants = "externalTenants";
    public const string GuestOrExternalUserTypes = "guestOrExternalUserTypes";
    public const string MembershipKind = "membershipKind";
    public const string AuthenticationStrength = "authenticationStrength";
    public const string AllowedCombinations = "allowedCombinations";
    public const string PolicyType = "policyType";
    public const string RequirementsSatisfied = "requirementsSatisfied";

    /// <summary>
    /// The Cap constants are "va_" names whose wording can differ from the identifier:
    /// Included/Excluded in the identifier appears as "included"/"excluded" after the prefix.
    /// Always reference the constant rather than rebuilding the string.
    /// </summary>
    public const string CapIncludedCloudApps = "va_includedCloudApps";
    public const string CapExcludedCloudApps = "va_excludedCloudApps";
    public const string CapIncludedUserActions = "va_includedUserActions";
    public const string CapIncludedAuthenticationContexts = "va_includedAuthenticationContexts";
    public const string CapIncludedUsers = "va_includedUsers";
    public const string CapExcludedUsers = "va_excludedUsers";
    public const string CapIncludedGroups = "va_includedGroups";
    public const string CapExcludedGroups = "va_excludedGroups";
    public const string CapIncludedRoles = "va_includedRoles";
    public const string CapExcludedRoles = "va_excludedRoles";
    /// <summary>
    /// The identifiers say WorkloadIdentities, but the values are "va_includedServicePrincipals"
    /// and "va_excludedServicePrincipals".
    /// </summary>
    public const string CapIncludedWorkloadIdentities = "va_includedServicePrincipals";
    public const string CapExcludedWorkloadIdentities = "va_excludedServicePrincipals";
    public const string CapClientApps = "va_clientApps";
    public const string CapExcludedDeviceStates = "va_excludedDeviceStates";
    /// <summary>
    /// The included form is "va_includedDevicesStates", while the excluded form above is
    /// "va_excludedDeviceStates". Each value is matched only through its own constant.
    /// </summary>
    public const string CapIncludedDeviceStates = "va_includedDevicesStates";
    public const string CapDeviceFilter = "va_deviceFilter";
    public const string CapUserRiskLevels = "va_userRiskLevels";
    public const string CapSignInRiskLevels = "va_signInRiskLevels";
    public const string CapIncludedDevicePlatforms = "va_includedDevicePlatforms";
    public const string CapExcludedDevicePlatforms = "va_excludedDevicePlatforms";

    /// <summary>
    /// The location pair is kept apart from the other Cap names by a blank line only. The values
    /// follow the same "va_included"/"va_excluded" pattern.
    /// </summary>
    public const string CapExcludedLocations = "va_excludedLocations";
    public const string CapIncludedLocations = "va_includedLocations";

    /// <summary>
    /// The grant names all start with "va_grant". CapGrantControlsRelationship has no plain
    /// counterpart in the condition block above.
    /// </summary>
    public const string CapGrantBuiltInControls = "va_grantBuiltInControls";
    public const string CapGrantCustomControls = "va_grantCustomControls";
    public const string CapGrantControlsRelationship = "va_grantControlsRelationship";
    public const string CapGrantControlsTermsOfUse = "va_grantControlsTermsOfUse";

    public const string CapSessionAppEnforcedRestrictions = "va_sessionAppEnforcedRestrictions";
    public const string CapSessionConditionalAccessAppControl = "va_sessionConditionalAccessAppControl";
    public const string CapSessionSignInFrequency = "va_sessionSignInFrequency";
    public const string CapPersistentBrowserSession = "va_persistentBrowserSession";
    public const string CapSessionDisableResilienceDefaults = "va_sessionDisableResilienceDefaults";
    public const string CapSessionContinuousAccessEvaluation = "va_sessionContinuousAccessEvaluation";

    /// <summary>
    /// The guest tenant names use "ExternalUserTenants" in their values
    /// ("va_includedExternalUserTenants"), not "GuestTenants" as in the identifiers.
    /// </summary>
    public const string CapIncludedGuests = "va_includedGuestsOrExternalUsers";
    public const string CapExcludedGuests = "va_excludedGuestsOrExternalUsers";
    public const string CapIncludedGuestTenants = "va_includedExternalUserTenants";
    public const string CapExcludedGuestTenants = "va_excludedExternalUserTenants";

    public const string CapAuthenticationStrength = "va_authenticationStrength";

    /// <summary>
    /// The AuthMethod prefix is not in these values ("phoneNumber", "emailAddress" and so on).
    /// </summary>
    public const string AuthMethodPhoneNumber = "phoneNumber";
    public const string AuthMethodEmailAddress = "emailAddress";
    public const string AuthMethodSmsSignInState = "smsSignInState";
    public const string AuthMethodStartDateTime = "startDateTime";
    public const string AuthMethodTemporaryAccessPass = "temporaryAccessPass";
    public const string AuthMethodPhoneType = "phoneType";

    /// <summary>
    /// The Report names are plain strings such as "isMfaRegistered". The matching "va_" names
    /// further down, for example VaIsMfaRegistered, are separate strings.
    /// </summary>
    public const string ReportUserDisplayName = "userDisplayName";
    public const string ReportUserType = "userType";
    public const string ReportIsAdmin = "isAdmin";
    public const string ReportIsSsprRegistered = "isSsprRegistered";
    public const string ReportIsSsprEnabled = "isSsprEnabled";
    public const string ReportIsSsprCapable = "isSsprCapable";
    public const string ReportIsMfaRegistered = "isMfaRegistered";
    public const string ReportIsMfaCapable = "isMfaCapable";
    public const string ReportIsPasswordlessCapable = "isPasswordlessCapable";
    public const string ReportMethodsRegistered = "methodsRegistered";
    public const string ReportDefaultMfaMethod = "defaultMfaMethod";
    public const string ObjectId = "objectId";
    public const string StrongAuthenticationDetail = "strongAuthenticationDetail";
    /// <summary>
    /// The StrongAuth prefix is dropped: "requirements", "relyingParty" and "state", the last being
    /// shared with State.
    /// </summary>
    public const string StrongAuthRequirements = "requirements";
    public const string StrongAuthRelyingParty = "relyingParty";
    public const string StrongAuthState = "state";

    public const string StrongAuthenticationDetails = "strongAuthenticationDetails";
    /// <summary>
    /// The "va_" status and method-list names are distinct from StrongAuthenticationDetail and
    /// StrongAuthenticationDetails, which differ by a trailing "s".
    /// </summary>
    public const string VaStrongAuthenticationStatus = "va_strongAuthenticationStatus";
    public const string VaAuthenticationMethods = "va_authenticationMethods";
    public const string AuthMethodType = "methodType";
    public const string AuthMethodDetails = "methodDetails";

    /// <summary>
    /// Each name here pairs with a Report constant above by adding "va_"; VaRegisteredAuthMethods
    /// is "va_registeredAuthMethods", while ReportMethodsRegistered is "methodsRegistered".
    /// </summary>
    public const string VaIsSsprRegistered = "va_isSsprRegistered";
    public const string VaIsSsprEnabled = "va_isSsprEnabled";
    public const string VaIsSsprCapable = "va_isSsprCapable";
    public const string VaIsMfaRegistered = "va_isMfaRegistered";
    public const string VaIsMfaCapable = "va_isMfaCapable";
    public const string VaIsPasswordlessCapable = "va_isPasswordlessCapable";
    public const string VaRegisteredAuthMethods = "va_registeredAuthMethods";
    public const string VaDefaultMfaMethod = "va_defaultMfaMethod";

    /// <summary>
    /// "appRoleAssignments" and "appRoleAssignedTo" are separate names from their "va_" forms
    /// below.
    /// </summary>
    public const string AppRoleAssignments = "appRoleAssignments";
    public const string AppRoleAssignedTo = "appRoleAssignedTo";

    public const string VaAppRoleAssignments = "va_appRoleAssignments";
    public const string VaAppRoleName = "va_appRoleName";
    public const string VaAppRoleDescription = "va_appRoleDescription";
    public const string VaAppRoleClaim = "va_appRoleClaim";
    public const string VaResource = "va_resource";
    public const string VaPrincipal = "va_principal";

    // Security Descriptor
    public const string Dacl = "securityDescriptorAccessPermissions";
    /// <summary>
    /// The security descriptor names have longer stored values than their identifiers: Sacl is
    /// "securityDescriptorAuditEntries" and Dacl is "securityDescriptorAccessPermissions".
    /// </summary>
    public const string Sacl = "securityDescriptorAuditEntries";
    public const string SDOwner = "securityDescriptorOwner";
    public const string SDGroup = "securityDescriptorGroup";

    public const string VaUserCannotChangePassword = "va_userCannotChangePassword";

    // DNS
    public const string VaDnsRecord = "va_dnsRecord";
    /// <summary>
    /// DNS record names share the "va_dnsRecord" start, so a prefix test on "va_dnsRecord" would
    /// match VaDnsRecord, VaDnsRecordTimeStamp and VaDnsRecordTtl alike.
    /// </summary>
    public const string VaDnsRecordTimeStamp = "va_dnsRecordTimeStamp";
    public const string VaDnsRecordTtl = "va_dnsRecordTtl";
    public const string VaDnsProperty = "va_dnsProperty";

    // DNS Zone
    public const string VaDnsZoneType = "va_zoneType";
    /// <summary>
    /// The zone values drop "Dns" and "Zone": VaDnsZoneAllowUpdate is "va_allowUpdate" and
    /// VaDnsZoneType is "va_zoneType".
    /// </summary>
    public const string VaDnsZoneAllowUpdate = "va_allowUpdate";
    public const string VaDnsZoneSecureTime = "va_secureTime";
    public const string VaDnsZoneNorefreshInterval = "va_norefreshInterval";
    public const string VaDnsZoneRefreshInterval = "va_refreshInterval";
    public const string VaDnsZoneAgingState = "va_agingState";
    public const string VaDnsZoneAgingEnabledTime = "va_agingEnabledTime";
    public const string VaDnsZoneDeletedFromHostname = "va_deletedFromHostname";
    public const string VaDnsZoneScavengingServers = "va_scavengingServers";
    public const string VaDnsZoneMasterServers = "va_masterServers";
    public const string VaDnsZoneAutoNsServers = "va_autoNsServers";
    public const string VaDnsZoneDcPromoConvert = "va_dcPromoConvert";
    public const string VaDnsZoneNodeDbflags = "va_nodeDbflags";

    // Group Policy
    // GPT
    public const string VaGpoPolicySettings = "va_gpoPolicySettings";
    // GPC
    public const string VaGpcDirSecurityDescriptor = "va_gpcDirSecurityDescriptor";
    /// <summary>
    /// After "va_", several group policy values start with a capital ("va_MachineExtensionNames",
    /// "va_GPLinks"). Ordinal comparisons are therefore case-sensitive against lower-case
    /// spellings.
    /// </summary>
    public const string VaMachineExtensionNames = "va_MachineExtensionNames";
    public const string VaUserExtensionNames = "va_UserExtensionNames";
    /// <summary>
    /// The values are singular ("va_ComputerRevision", "va_UserRevision"), although the identifiers
    /// are plural.
    /// </summary>
    public const string VaComputerRevisions = "va_ComputerRevision";
    public const string VaUserRevisions = "va_UserRevision";
    public const string VaGPLinks = "va_GPLinks";
    public const string VaWmiQueries = "va_WmiQueries";
    /// <summary>
    /// The WMI date names are lower-case after the prefix ("va_wmiChangeDate"), while VaWmiQueries
    /// and VaWmiFilter keep a capital "W".
    /// </summary>
    public const string VaWmiChangeDate = "va_wmiChangeDate";
    public const string VaWmiCreationDate = "va_wmiCreationDate";
    public const string VaWmiFilter = "va_WmiFilter";

    // Mailbox
    public const string CreatedDate = "createdDate";
    /// <summary>
    /// The mailbox names are plain camel-case values. "mailbox" and "casMailbox" are distinct, and
    /// "casMailbox" starts in lower case.
    /// </summary>
    public const string Mailbox = "mailbox";
    public const string CasMailbox = "casMailbox";
    public const string ExchangeGuid = "exchangeGuid";
    public const string ExchangeObjectId = "exchangeObjectId";
    public const string WindowsLiveId = "windowsLiveId";
    public const string ExternalDirectoryObjectId = "externalDirectoryObjectId";
    public const string Alias = "alias";
    public const string SamAccountName = "samAccountName";
    /// <summary>
    /// The value is "netID", with a capital "ID".
    /// </summary>
    public const string NetID = "netID";
    public const string Guid = "guid";
    public const string IsShared = "isShared";
    public const string IsResource = "isResource";
    public const string IsDirSynced = "isDirSynced";
    public const string ArchiveStatus = "archiveStatus";
    public const string ArchiveName = "archiveName";
    public const string ArchiveGuid = "archiveGuid";
    public const string ArchiveState = "archiveState";
    public const string OtherMailboxPermissions = "otherMailboxPermissions";
    public const string FullAccessPermissions = "fullAccessPermissions";
    public const string SendAsPermissions = "sendAsPermissions";
    public const string SendOnBehalfPermissions = "sendOnBehalfPermissions";
    public const string GrantSendOnBehalfTo = "grantSendOnBehalfTo";
    public const string PrimarySmtpAddress = "primarySmtpAddress";
    public const string RecipientType = "recipientType";
    public const string RecipientTypeDetails = "recipientTypeDetails";
    public const string Identity = "identity";
    public const string EmailAddresses = "emailAddresses";
    public const string IssueWarningQuota = "issueWarningQuota";
    public const string ProhibitSendQuota = "prohibitSendQuota";
    public const string ProhibitSendReceiveQuota = "prohibitSendReceiveQuota";
    public const string ImapMessagesRetrievalMimeFormat = "imapMessagesRetrievalMimeFormat";
    public const string PopMessagesRetrievalMimeFormat = "popMessagesRetrievalMimeFormat";
    public const string PermissionId = "permissionId";
    public const string Trustee = "trustee";
    public const string MailboxIdentity = "mailboxIdentity";
    public const string IsOwner = "isOwner";
    public const string PermissionList = "permissionList";
    public const string AccessRights = "accessRights";
    public const string IsInherited = "isInherited";
    public const string Deny = "deny";
    public const string InheritanceType = "inheritanceType";
    public const string AccessControlType = "accessControlType";
    public const string WhenSoftDeleted = "whenSoftDeleted";
    /// <summary>
    /// The value is upper-case "SKUAssigned", unlike the camel-case names around it.
    /// </summary>
    public const string SKUAssigned = "SKUAssigned";
    /// <summary>
    /// The value is "uMEnabled", with a lower-case "u" followed by a capital "M"; UMMailboxPolicy
    /// and UMRecipientDialPlanId below follow the same form.
    /// </summary>
    public const string UMEnabled = "uMEnabled";

    public const string Extensions = "extensions";

    public const string LitigationHoldDuration = "litigationHoldDuration";
    public const string LitigationHoldEnabled = "litigationHoldEnabled";
    public const string UMMailboxPolicy = "uMMailboxPolicy";
    public const string UMRecipientDialPlanId = "uMRecipientDialPlanId";
    public const string RejectMessagesFromSendersOrMembers = "rejectMessagesFromSendersOrMembers";
    public const string RejectMessagesFrom = "rejectMessagesFrom";
    public const string AcceptMessagesOnlyFromSendersOrMembers = "acceptMessagesOnlyFromSendersOrMembers";
    public const string AcceptMessagesOnlyFrom = "acceptMessagesOnlyFrom";
    public const string HideFromAddressLists = "hideFromAddressLists";
    public const string AdministrativeUnits = "administrativeUnits";
    public const string FirstName = "firstName";
    public const string LastName = "lastName";
    public const string Office = "office";
    public const string OfficeLocation = "officeLocation";
    public const string City = "city";
    public const string Notes = "notes";
    public const string Company = "company";
    public const string CountryOrRegion = "countryOrRegion";
    public const string PostalCode = "postalCode";
    public const string Title = "title";
    public const string JobTitle = "jobTitle";
    /// <summary>
    /// AlertTitle has the value "subject", the same string as Subject.
    /// </summary>
    public const string AlertTitle = "subject";
    public const string Phone = "phone";
    public const string BusinessPhones = "businessPhones";
    /// <summary>
    /// Same value as AccountPhoto ("photo").
    /// </summary>
    public const string Photo = "photo";
    public const string StateOrProvince = "stateOrProvince";
    public const string Department = "department";
    public const string AuditAdmin = "auditAdmin";
    public const string AuditDelegate = "auditDelegate";
    public const string AuditOwner = "auditOwner";
    public const string Languages = "languages";
    public const string DefaultAuditSet = "defaultAuditSet";
    public const string AddressBookPolicy = "addressBookPolicy";
    public const string SharingPolicy = "sharingPolicy";
    public const string MaxSendSize = "maxSendSize";
    public const string Drives = "drives";
    public const string Items = "items";
    public const string Content = "content";
    public const string RetentionPolicy = "retentionPolicy";
    public const string RetentionUrl = "retentionUrl";
    public const string RetentionComment = "retentionComment";

    public const string AllowRecurringMeetings = "allowRecurringMeetings";
    public const string AutomateProcessing = "automateProcessing";
    public const string ScheduleOnlyDuringWorkHours = "scheduleOnlyDuringWorkHours";

    public const string ResourceDelegates = "resourceDelegates";
    public const string EnforceSchedulingHorizon = "enforceSchedulingHorizon";
    public const string BookingWindowInDays = "bookingWindowInDays";
    public const string MaximumDurationInMinutes = "maximumDurationInMinutes";
    public const string AdditionalResponse = "additionalResponse";
    public const string ServiceConfigurationRecords = "serviceConfigurationRecords";
    public const string VerificationDnsRecords = "verificationDnsRecords";
    public const string FederationConfiguration = "federationConfiguration";
    /// <summary>
    /// "va_federationConfiguration" and FederationConfiguration ("federationConfiguration") are
    /// separate names.
    /// </summary>
    public const string VaFederationConfiguration = "va_federationConfiguration";
    public const string AuthenticationType = "authenticationType";
    public const string PasswordNotificationWindowInDays = "passwordNotificationWindowInDays";
    public const string PasswordValidityPeriodInDays = "passwordValidityPeriodInDays";
    public const string Services = "services";
    public const string IsDefault = "isDefault";
    public const string IsVerified = "isVerified";
    public const string Label = "label";
    public const string IssuerUri = "issuerUri";
    public const string PromptLoginBehavior = "promptLoginBehavior";
    public const string FederatedIdpMfaBehavior = "federatedIdpMfaBehavior";

    public const string ResourceName = "resourceName";
    /// <summary>
    /// SyncAgentGroups is "agentGroups", but SyncResourceGroups is "agents".
    /// </summary>
    public const string SyncAgentGroups = "agentGroups";
    public const string SyncResourceGroups = "agents";
    public const string SyncJobTemplateId = "templateId";
    /// <summary>
    /// SyncJobCode and SyncJobErrorCode are both "code", and SyncJobErrorMessage equals Message
    /// ("message").
    /// </summary>
    public const string SyncJobCode = "code";
    public const string SyncJobLastExecution = "lastExecution";
    public const string SyncJobTimeBegan = "timeBegan";
    public const string SyncJobTimeEnded = "timeEnded";
    public const string SyncJobError = "error";
    public const string SyncJobErrorMessage = "message";
    public const string SyncJobErrorCode = "code";
    public const string InitiatedBy = "initiatedBy";
    public const string User = "user";
    public const string App = "app";

    public const string UserPrincipalName = "userPrincipalName";
    public const string AddIns = "addIns";
    public const string AlternativeNames = "alternativeNames";
    public const string AppDescription = "appDescription";
    public const string AppOwnerOrganizationId = "appOwnerOrganizationId";
    public const string AppRoleAssignmentRequired = "appRoleAssignmentRequired";
    public const string CustomSecurityAttributes = "customSecurityAttributes";
    public const string ErrorUrl = "errorUrl";
    public const string Homepage = "homepage";
    public const string LoginUrl = "loginUrl";
    public const string LogoutUrl = "logoutUrl";
    public const string NotificationEmailAddresses = "notificationEmailAddresses";
    public const string PreferredSingleSignOnMode = "preferredSingleSignOnMode";
    public const string PreferredTokenSigningKeyEndDateTime = "preferredTokenSigningKeyEndDateTime";
    public const string PreferredTokenSigningKeyThumbprint = "preferredTokenSigningKeyThumbprint";
    public const string PublisherName = "publisherName";
    public const string ReplyUrls = "replyUrls";
    public const string SamlSingleSignOnSettings = "samlSingleSignOnSettings";
    public const string ServicePrincipalType = "servicePrincipalType";
    public const string ServicePrincipalId = "servicePrincipalId";
    /// <summary>
    /// ServicePrincipalName ("servicePrincipalName") and ServicePrincipalNames
    /// ("servicePrincipalNames") differ by one letter, and IsNameEqual does not treat them as
    /// equal.
    /// </summary>
    public const string ServicePrincipalName = "servicePrincipalName";
    public const string ClientId = "clientId";
    public const string ConsentType = "consentType";
    public const string StartTime = "startTime";
    public const string ExpiryTime = "expiryTime";
    public const string UserConsentDisplayName = "userConsentDisplayName";
    public const string UserConsentDescription = "userConsentDescription";
    public const string AdminConsentDisplayName = "adminConsentDisplayName";
    public const string AdminConsentDescription = "adminConsentDescription";
    public const string DefaultValue = "defaultValue";
    public const string Path = "path";
    /// <summary>
    /// A single asterisk, set apart from the property names above.
    /// </summary>
    public const string All = "*";
    /// <summary>
    /// The "@"-prefixed names are set apart from the plain camel-case property names by their
    /// leading character.
    /// </summary>
    public const string DefaultSet = "@default";
    public const string ForwardLinks = "@forwardLinks";
    public const string BackLinks = "@backLinks";
    public const string Count = "count";
    /// <summary>
    /// Like DefaultSet, ForwardLinks and BackLinks, this is a whole name starting with "@", not a
    /// suffix the helpers append.
    /// </summary>
    public const string Confidential = "@confidential";

    public const string DeltaRemoved = "@removed";
    /// <summary>
    /// The six-character suffix that MakeDeltaLink appends and that IsDeltaLink and
    /// RemoveDeltaPostfix look for.
    /// </summary>
    public const string DeltaLinkSign = "@delta";
    /// <summary>
    /// The eleven-character suffix used by MakeOdataType and removed by RemoveType.
    /// </summary>
    public const string OdataType = "@odata.type";
    public const string OdataContext = "@odata.context";
    /// <summary>
    /// The separator is two characters, a semicolon and a space. SplitValues and JoinValues both
    /// use it, so changing it changes how existing joined text splits.
    /// </summary>
    public const string MVDelimeter = "; ";
    public const string DeltaCollectionRemoved = "@itemsremoved";
    public const string DeltaCollectionAdded = "@itemsdded";

    public const string TemplateLink = "@templateLink";
    public const string TemplateSoftLink = "@templateSoftLink";

    /// <summary>
    /// Unlike the other "@" names, the value ends with a pipe character, which is part of the
    /// string.
    /// </summary>
    public const string TemplateExternalContent = "@templateExternalContent|";

    public const string PreservedProperties = "@preservedProperties";

    public const string PreserveOpenProperties = "@preserveOpenProperties";

    /// <summary>
    /// The telemetry names share their values with RiskAssessmentComponentVersion and
    /// RiskAssessmentLastUpdateTime below.
    /// </summary>
    public const string TelemetryComponentVersion = "componentVersion";
    public const string TelemetryLastUpdateTime = "lastUpdateTime";

    /// <summary>
    /// These are the same strings as the telemetry names above, so the two groups can't be told
    /// apart by value.
    /// </summary>
    public const string RiskAssessmentComponentVersion = "componentVersion";
    public const string RiskAssessmentLastUpdateTime = "lastUpdateTime";
    public const string RiskAssessmentLastCheckUpdateTime = "lastCheckUpdateTime";
    public const string RiskAssessmentUpdateState = "updateState";

    /// <summary>
    /// The RecoverySite prefix is dropped from most values ("resourceGroup", "region", "vmSize").
    /// RecoverySitePlan ("recoveryPlan") and RecoverySitePlanId ("recoveryPlanId") keep part of it.
    /// </summary>
    public const string RecoverySiteResourceGroup = "resourceGroup";
    public const string RecoverySiteRegion = "region";
    public const string RecoverySiteVMSize = "vmSize";
    public const string RecoverySiteAvailabilityZone = "availabilityZone";
    public const string RecoverySiteVnetAddresses = "vnetAddresses";
    public const string RecoverySiteAdminUserName = "adminUserName";
    public const string RecoverySiteAdminPassword = "adminPassword";
    public const string RecoverySiteDeployBastion = "deployBastion";
    public const string RecoverySiteDeployVmPublicIp = "deployVmPublicIp";
    public const string RecoverySiteLastDeployedDateTime = "lastDeployedDateTime";
    public const string RecoverySiteSubscription = "subscription";
    public const string RecoverySiteStorage = "storage";
    public const string RecoverySitePlan = "recoveryPlan";
    public const string RecoverySiteDeployedMachines = "deployedMachines";
    public const string RecoverySiteHosts = "hosts";
    public const string RecoverySiteRelayConnection = "relayConnectionString";
    public const string RecoverySitePortalLink = "portalLink";
    public const string RecoverySiteDeploymentResult = "deploymentResult";
    public const string RecoverySiteStorageAccountName = "storageAccountName";
    public const string RecoverySiteStorageAccountKey = "storageAccountKey";
    public const string RecoverySiteUniquePrefix = "uniqueResourcePrefix";
    public const string RecoverySiteIsRunning = "isRunning";
    public const string RecoverySitePlanId = "recoveryPlanId";
    /// <summary>
    /// The stored name is "isStanbyForest"; it must be written exactly this way to match.
    /// </summary>
    public const string RecoverySiteIsStanbyForest = "isStanbyForest";
    public const string RecoverySiteDeploymentStatus = "deploymentStatus";
    public const string RecoverySiteDeploymentMessages = "deploymentMessages";
    public const string RecoverySiteLastHealthCheckResult = "lastHealthCheckResult";
    public const string RecoverySiteLastHealthCheckMessages = "healthCheckMessages";
    public const string RecoverySiteRecoveryStatus = "recoveryStatus";

    /// <summary>
    /// The stored names are "subscriptionId", "credentials" and "references"; the first equals
    /// AwsS3StorageSubscriptionId.
    /// </summary>
    public const string CloudSubscriptionId = "subscriptionId";
    public const string CloudSubscriptionCredentials = "credentials";
    public const string CloudSubscriptionRefs = "references";

    /// <summary>
    /// The values equal other constants: "forestName" as ForestName, and "controllers" as
    /// Controllers.
    /// </summary>
    public const string ForestRecoveryJobRecoverySite = "recoverySite";
    public const string ForestRecoveryJobForestName = "forestName";
    public const string ForestRecoveryJobControllers = "controllers";

    /// <summary>
    /// The identifiers say VerificationRecordId and VerificationStatus, but the values carry a
    /// "last" prefix: "lastVerificationRecordId" and "lastVerificationStatus".
    /// </summary>
    public const string RecoveryJobVerificationRecordId = "lastVerificationRecordId";
    public const string RecoveryJobVerificationStatus = "lastVerificationStatus";

    public const string RecoveryJobBackupIntegrityCheck = "backupIntegrityCheck";

    public const string DCAgentDeploymentSetting = "agentDeploymentSetting";

    /// <summary>
    /// The restore names differ from their identifiers in places: RestoreSettingsMethod is
    /// "recoveryMethod", and RestoreSettingsSystemJob is "dCRecoverySystemJob" with a lower-case
    /// "d".
    /// </summary>
    public const string RestoreSettingsMethod = "recoveryMethod";
    public const string RestoreSettingsSystemJob = "dCRecoverySystemJob";
    public const string RestoreSettingsBackup = "backup";
    public const string RestoreSettingsPassPhrase = "passphrase";
    public const string RestoreSettingsTargetHostName = "targetHostName";
    public const string RestoreSettingsTargetHostUserName = "targetHostUserName";
    public const string RestoreSettingsTargetHostUserPassword = "targetHostUserPassword";
    public const string RestoreSettingsBackupDateTime = "backupDateTime";
    public const string RestoreSettingsBackupOsVersion = "backupOsVersion";
    public const string RestoreSettingsBackupSize = "backupSize";
    public const string RestoreSettingsBackupAge = "backupAge";
    public const string LocalBackupPath = "localBackupPath";

    /// <summary>
    /// The stored name is "encrypt"; the passphrase name below is shared with BackupSetPassPhrase.
    /// </summary>
    public const string BackupPlanEcnrypt = "encrypt";
    public const string BackupPlanPassphrase = "passphrase";

    /// <summary>
    /// These equal Name, DisplayName and a plain "declaringType" value, so a property element's
    /// name field matches the general "name" constant.
    /// </summary>
    public const string PropertyElementName = "name";
    public const string PropertyElementDisplayName = "displayName";
    public const string PropertyElementDeclaringType = "declaringType";

    /// <summary>
    /// "name" and "version" are shared with Name and Version; "body" and "dependsOn" occur only
    /// here.
    /// </summary>
    public const string ScriptName = "name";
    public const string ScriptVersion = "version";
    public const string ScriptBody = "body";
    public const string ScriptDependsOn = "dependsOn";

    public const string ShowInAdvancedViewOnly = "showInAdvancedViewOnly";

    /// <summary>
    /// AwsS3StorageRegion equals RecoverySiteRegion ("region"), and AwsS3StorageSubscriptionId
    /// equals CloudSubscriptionId.
    /// </summary>
    public const string AwsS3StorageRegion = "region";
    public const string AwsS3StorageSubscriptionId = "subscriptionId";
    public const string AwsS3TempAccessDurationMaximum = "tempAccessDurationMaximum";
    public const string AwsS3UseLongLivingCredentials = "useLongLivingCredentials";

    public const string MinServerVersion = "minServerVersion";
    public const string MaxServerVersion = "maxServerVersion";
    #region Helpers

    public static bool IsDeltaLink(string propName)
    {
        return !string.IsNullOrEmpty(propName) && propName.EndsWith(DeltaLinkSign);
    }

    public static string MakeDeltaLink(string propName)
    {
        if (string.IsNullOrEmpty(propName))
        {
            return propName;
        }
        return propName + DeltaLinkSign;
    }

    public static string MakeCollectionAdded(string propName)
    {
        if (string.IsNullOrEmpty(propName))
        {
            return propName;
        }
        return propName + DeltaCollectionAdded;
    }

    public static string RemoveType(string name)
    {
        if (name.EndsWith(OdataType, StringComparison.InvariantCultureIgnoreCase))
        {
            return name.Substring(0, name.Length - OdataType.Length);
        }
        return name;
    }

    public static string MakeOdataType(string propName)
    {
        if (string.IsNullOrEmpty(propName))
        {
            return null;
        }
        return propName + OdataType;
    }

    public static bool IsCollectionAdded(string propName)
    {
        return !string.IsNullOrEmpty(propName) && propName.EndsWith(DeltaCollectionAdded);
    }

    public static string MakeCollectionRemoved(string propName)
    {
        if (string.IsNullOrEmpty(propName))
        {
            return propName;
        }
        return propName + DeltaCollectionRemoved;
    }

    /// <summary>
    /// Joins a navigation source and a property with an underscore: "manager" and "displayName"
    /// give "manager_displayName". If either part is null or empty, the property is returned alone,
    /// so a missing source leaves "displayName", and a missing property returns that null or empty
    /// property rather than the source.
    /// </summary>
    public static string MakeNested(string navigationSource, string property)
    {
        if (string.IsNullOrEmpty(navigationSource) || string.IsNullOrEmpty(property))
        {
            return property;
        }
        return navigationSource + "_" + property;
    }

    public static bool IsCollectionRemoved(string propName)
    {
        return !string.IsNullOrEmpty(propName) && propName.EndsWith(DeltaCollectionRemoved);
    }

    public static bool IsCollectionDelta(string propName)
    {
        return !string.IsNullOrEmpty(propName) && (propName.EndsWith(DeltaCollectionRemoved) || propName.EndsWith(DeltaCollectionAdded));
    }

    /// <summary>
    /// Cuts last postfix off, so formDeactivate@delta would become formDeactivate.
    /// </summary>
    public static string RemoveDeltaPostfix(string propName)
    {
        // Returning at once on null or empty means the length arithmetic below only runs on a
        // string already known to end in the six-character "@delta".
        if (string.IsNullOrEmpty(propName)) return propName;

        if (IsDeltaLink(propName))
        {
            // Only one suffix is cut: "members@delta@delta" becomes "members@delta". Collection
            // markers and "@odata.type" are left in place.
            return (propName.Remove(propName.Length - DeltaLinkSign.Length));
        }

        return propName;
    }

    public static string RemoveCollectionPostfix(string propName)
    {
        // Null or empty input returns at once, before either marker test.
        if (string.IsNullOrEmpty(propName)) return propName;

        // The removed marker is tested before the added one, and at most one suffix is cut.
        // "members@itemsremoved" drops 13 characters to become "members", while
        // "members@itemsdded" drops 10 in the next branch. A name ending in "@delta" passes
        // through unchanged.
        if (IsCollectionRemoved(propName))
        {
            return (propName.Remove(propName.Length - DeltaCollectionRemoved.Length));
        }

        if (IsCollectionAdded(propName))
        {
            return (propName.Remove(propName.Length - DeltaCollectionAdded.Length));
        }

        return propName;
    }

    /// <summary>
    /// An extension on string. Two nulls count as equal, and a null against any string, even an
    /// empty one, counts as unequal. Otherwise the comparison is ordinal and ignores case, so
    /// "Anr".IsNameEqual("anr") and "objectType".IsNameEqual("ObjectType") are both true.
    /// </summary>
    public static bool IsNameEqual(this string propName, string value)
    {
        if (propName == null || value == null) return propName == value;

        return propName.Equals(value, StringComparison.OrdinalIgnoreCase);

    }

    /// <summary>
    /// Splits on the two-character "; " delimiter: "a; b" gives ["a", "b"], but "a;b" stays a
    /// single element because the space is part of the separator. Empty entries are kept, so "a; ;
    /// b" gives ["a", "", "b"], and an empty string gives a one-element array holding the empty
    /// string. Null returns null.
    /// </summary>
    public static string[] SplitValues(this string values)
    {
        if (values == null)
        {
            return null;
        }
        return values.Split(MVDelimeter).ToArray();
    }

    /// <summary>
    /// The inverse of SplitValues: ["a", "b"] becomes "a; b", an empty sequence gives the empty
    /// string, and null gives null. A value that itself contains "; " does not survive the round
    /// trip; ["x; y"] joins to "x; y" and splits back into ["x", "y"].
    /// </summary>
    public static string JoinValues(this IEnumerable<string> values)
    {
        if (values == null)
        {
            return null;
        }
        return string.Join(MVDelimeter, values);
    }
    #endregion

    /// <summary>
    /// Splits before every upper-case ASCII letter except at the start, passes each piece through
    /// Pascalize, and joins the pieces with single spaces. For example, "lastModifiedDateTime"
    /// splits into "last", "Modified", "Date", "Time". A run of capitals splits letter by letter,
    /// so "isPIMEnabled" gives "is", "P", "I", "M", "Enabled". The value must not be null, because
    /// Regex.Split rejects null input.
    /// </summary>
    public static string GetDisplayName(string value)
    {
        // The lookbehind (?<!^) stops a split at position zero, so a name that starts with a
        // capital does not produce an empty first piece.
        var arr = System.Text.RegularExpressions.Regex.Split(value, "(?<!^)(?=[A-Z])");
        if (arr.Length == 0)
        {
            return value.Camelize();
        }
        return string.Join(" ", arr.Select(p => p.Pascalize()));
    }

    /// <summary>
    /// "modifiedDateTime" is a separate name from LastModifiedDateTime ("lastModifiedDateTime")
    /// near the top. The two never match, even through IsNameEqual.
    /// </summary>
    public const string ModifiedDateTime = "modifiedDateTime";

    /// <summary>
    /// "lastModifiedBy" likewise differs from ObjectModifiedBy ("modifiedBy"), whereas CreatedBy
    /// and ObjectCreatedBy share "createdBy".
    /// </summary>
    public const string LastModifiedBy = "lastModifiedBy";
}

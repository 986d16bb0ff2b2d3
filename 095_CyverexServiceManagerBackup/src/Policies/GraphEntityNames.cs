namespace Cyverex.ServiceManager.Backup.Policies;

// Property names of the directory service's entities that the default backup jobs select and link.

/// <summary>
/// Property names of the user entity.
/// </summary>
internal static class user
{
    public const string accountEnabled = "accountEnabled";
    public const string ageGroup = "ageGroup";
    public const string assignedLicenses = "assignedLicenses";
    public const string assignedMS365Apps = "assignedMS365Apps";
    public const string assignedMS365Licenses = "assignedMS365Licenses";
    public const string assignedPlans = "assignedPlans";
    public const string businessPhones = "businessPhones";
    public const string city = "city";
    public const string companyName = "companyName";
    public const string consentProvidedForMinor = "consentProvidedForMinor";
    public const string country = "country";
    public const string createdDateTime = "createdDateTime";
    public const string creationType = "creationType";
    public const string customSecurityAttributes = "customSecurityAttributes";
    public const string department = "department";
    public const string deviceKeys = "deviceKeys";
    public const string displayName = "displayName";
    public const string employeeHireDate = "employeeHireDate";
    public const string employeeId = "employeeId";
    public const string employeeOrgData = "employeeOrgData";
    public const string employeeType = "employeeType";
    public const string externalUserState = "externalUserState";
    public const string externalUserStateChangeDateTime = "externalUserStateChangeDateTime";
    public const string faxNumber = "faxNumber";
    public const string givenName = "givenName";
    public const string identities = "identities";
    public const string imAddresses = "imAddresses";
    public const string infoCatalogs = "infoCatalogs";
    public const string isManagementRestricted = "isManagementRestricted";
    public const string isResourceAccount = "isResourceAccount";
    public const string jobTitle = "jobTitle";
    public const string lastPasswordChangeDateTime = "lastPasswordChangeDateTime";
    public const string legalAgeGroupClassification = "legalAgeGroupClassification";
    public const string licenseAssignmentStates = "licenseAssignmentStates";
    public const string mail = "mail";
    public const string mailNickname = "mailNickname";
    public const string manager = "manager";
    public const string mobilePhone = "mobilePhone";
    public const string officeLocation = "officeLocation";
    public const string onPremisesDistinguishedName = "onPremisesDistinguishedName";
    public const string onPremisesDomainName = "onPremisesDomainName";
    public const string onPremisesExtensionAttributes = "onPremisesExtensionAttributes";
    public const string onPremisesImmutableId = "onPremisesImmutableId";
    public const string onPremisesLastSyncDateTime = "onPremisesLastSyncDateTime";
    public const string onPremisesProvisioningErrors = "onPremisesProvisioningErrors";
    public const string onPremisesSamAccountName = "onPremisesSamAccountName";
    public const string onPremisesSecurityIdentifier = "onPremisesSecurityIdentifier";
    public const string onPremisesSyncEnabled = "onPremisesSyncEnabled";
    public const string onPremisesUserPrincipalName = "onPremisesUserPrincipalName";
    public const string otherMails = "otherMails";
    public const string passwordPolicies = "passwordPolicies";
    public const string passwordProfile = "passwordProfile";
    public const string postalCode = "postalCode";
    public const string preferredDataLocation = "preferredDataLocation";
    public const string preferredLanguage = "preferredLanguage";
    public const string proxyAddresses = "proxyAddresses";
    public const string refreshTokensValidFromDateTime = "refreshTokensValidFromDateTime";
    public const string showInAddressList = "showInAddressList";
    public const string signInSessionsValidFromDateTime = "signInSessionsValidFromDateTime";
    public const string state = "state";
    public const string streetAddress = "streetAddress";
    public const string surname = "surname";
    public const string syncStatus = "syncStatus";
    public const string usageLocation = "usageLocation";
    public const string userPrincipalName = "userPrincipalName";
    public const string userType = "userType";
    public const string va_appRoleAssignments = "va_appRoleAssignments";
    public const string va_authenticationMethods = "va_authenticationMethods";
    public const string va_strongAuthenticationStatus = "va_strongAuthenticationStatus";
}

/// <summary>
/// Property names of the group entity.
/// </summary>
internal static class group
{
    public const string assignedLicenses = "assignedLicenses";
    public const string assignedMS365Apps = "assignedMS365Apps";
    public const string assignedMS365Licenses = "assignedMS365Licenses";
    public const string classification = "classification";
    public const string createdByAppId = "createdByAppId";
    public const string createdDateTime = "createdDateTime";
    public const string description = "description";
    public const string displayName = "displayName";
    public const string expirationDateTime = "expirationDateTime";
    public const string groupTypes = "groupTypes";
    public const string infoCatalogs = "infoCatalogs";
    public const string isAssignableToRole = "isAssignableToRole";
    public const string isManagementRestricted = "isManagementRestricted";
    public const string licenseProcessingState = "licenseProcessingState";
    public const string mail = "mail";
    public const string mailEnabled = "mailEnabled";
    public const string mailNickname = "mailNickname";
    public const string memberOf = "memberOf";
    public const string members = "members";
    public const string membershipRule = "membershipRule";
    public const string membershipRuleProcessingState = "membershipRuleProcessingState";
    public const string onPremisesDomainName = "onPremisesDomainName";
    public const string onPremisesLastSyncDateTime = "onPremisesLastSyncDateTime";
    public const string onPremisesNetBiosName = "onPremisesNetBiosName";
    public const string onPremisesProvisioningErrors = "onPremisesProvisioningErrors";
    public const string onPremisesSamAccountName = "onPremisesSamAccountName";
    public const string onPremisesSecurityIdentifier = "onPremisesSecurityIdentifier";
    public const string onPremisesSyncEnabled = "onPremisesSyncEnabled";
    public const string organizationId = "organizationId";
    public const string owners = "owners";
    public const string preferredDataLocation = "preferredDataLocation";
    public const string preferredLanguage = "preferredLanguage";
    public const string proxyAddresses = "proxyAddresses";
    public const string renewedDateTime = "renewedDateTime";
    public const string resourceBehaviorOptions = "resourceBehaviorOptions";
    public const string resourceProvisioningOptions = "resourceProvisioningOptions";
    public const string securityEnabled = "securityEnabled";
    public const string securityIdentifier = "securityIdentifier";
    public const string syncStatus = "syncStatus";
    public const string teamsStatus = "teamsStatus";
    public const string theme = "theme";
    public const string va_appRoleAssignments = "va_appRoleAssignments";
    public const string visibility = "visibility";
    public const string writebackConfiguration = "writebackConfiguration";
}

/// <summary>
/// Property names of the application entity.
/// </summary>
internal static class application
{
    public const string api = "api";
    public const string appId = "appId";
    public const string applicationTemplateId = "applicationTemplateId";
    public const string appRoles = "appRoles";
    public const string certification = "certification";
    public const string createdDateTime = "createdDateTime";
    public const string defaultRedirectUri = "defaultRedirectUri";
    public const string description = "description";
    public const string disabledByMicrosoftStatus = "disabledByMicrosoftStatus";
    public const string displayName = "displayName";
    public const string federatedIdentityCredentials = "federatedIdentityCredentials";
    public const string groupMembershipClaims = "groupMembershipClaims";
    public const string identifierUris = "identifierUris";
    public const string info = "info";
    public const string isDeviceOnlyAuthSupported = "isDeviceOnlyAuthSupported";
    public const string isFallbackPublicClient = "isFallbackPublicClient";
    public const string keyCredentials = "keyCredentials";
    public const string logo = "logo";
    public const string notes = "notes";
    public const string optionalClaims = "optionalClaims";
    public const string owners = "owners";
    public const string parentalControlSettings = "parentalControlSettings";
    public const string passwordCredentials = "passwordCredentials";
    public const string publicClient = "publicClient";
    public const string publisherDomain = "publisherDomain";
    public const string requestSignatureVerification = "requestSignatureVerification";
    public const string requiredResourceAccess = "requiredResourceAccess";
    public const string samlMetadataUrl = "samlMetadataUrl";
    public const string serviceManagementReference = "serviceManagementReference";
    public const string servicePrincipalLockConfiguration = "servicePrincipalLockConfiguration";
    public const string signInAudience = "signInAudience";
    public const string spa = "spa";
    public const string tags = "tags";
    public const string tokenEncryptionKeyId = "tokenEncryptionKeyId";
    public const string uniqueName = "uniqueName";
    public const string va_acceptMappedClaims = "va_acceptMappedClaims";
    public const string va_knownClientApplications = "va_knownClientApplications";
    public const string va_oauth2PermissionScopes = "va_oauth2PermissionScopes";
    public const string va_preAuthorizedApplications = "va_preAuthorizedApplications";
    public const string va_requestedAccessTokenVersion = "va_requestedAccessTokenVersion";
    public const string va_requiredResourceAccess = "va_requiredResourceAccess";
    public const string verifiedPublisher = "verifiedPublisher";
    public const string web = "web";
    public const string windows = "windows";
}

/// <summary>
/// Property names of the service principal entity.
/// </summary>
internal static class servicePrincipal
{
    public const string accountEnabled = "accountEnabled";
    public const string addIns = "addIns";
    public const string alternativeNames = "alternativeNames";
    public const string appDescription = "appDescription";
    public const string appDisplayName = "appDisplayName";
    public const string appId = "appId";
    public const string applicationTemplateId = "applicationTemplateId";
    public const string appOwnerOrganizationId = "appOwnerOrganizationId";
    public const string appRoleAssignmentRequired = "appRoleAssignmentRequired";
    public const string appRoles = "appRoles";
    public const string customSecurityAttributes = "customSecurityAttributes";
    public const string description = "description";
    public const string disabledByMicrosoftStatus = "disabledByMicrosoftStatus";
    public const string displayName = "displayName";
    public const string errorUrl = "errorUrl";
    public const string homepage = "homepage";
    public const string info = "info";
    public const string keyCredentials = "keyCredentials";
    public const string loginUrl = "loginUrl";
    public const string logoutUrl = "logoutUrl";
    public const string memberOf = "memberOf";
    public const string notes = "notes";
    public const string notificationEmailAddresses = "notificationEmailAddresses";
    public const string owners = "owners";
    public const string passwordCredentials = "passwordCredentials";
    public const string preferredSingleSignOnMode = "preferredSingleSignOnMode";
    public const string preferredTokenSigningKeyEndDateTime = "preferredTokenSigningKeyEndDateTime";
    public const string preferredTokenSigningKeyThumbprint = "preferredTokenSigningKeyThumbprint";
    public const string publishedPermissionScopes = "publishedPermissionScopes";
    public const string publisherName = "publisherName";
    public const string replyUrls = "replyUrls";
    public const string samlMetadataUrl = "samlMetadataUrl";
    public const string samlSingleSignOnSettings = "samlSingleSignOnSettings";
    public const string servicePrincipalNames = "servicePrincipalNames";
    public const string servicePrincipalType = "servicePrincipalType";
    public const string signInAudience = "signInAudience";
    public const string tags = "tags";
    public const string tokenEncryptionKeyId = "tokenEncryptionKeyId";
    public const string va_appRoleAssignments = "va_appRoleAssignments";
    public const string va_permissionGrants = "va_permissionGrants";
    public const string verifiedPublisher = "verifiedPublisher";
}

/// <summary>
/// Property names of the tenant entity.
/// </summary>
internal static class tenant
{
    public const string isPIMEnabled = "isPIMEnabled";
    public const string unifiedAuditLogEnabled = "unifiedAuditLogEnabled";
}

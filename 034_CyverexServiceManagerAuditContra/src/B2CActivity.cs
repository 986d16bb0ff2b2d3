/*
 * Groups activity names as string constants in nested static classes, one per category, so a value
 * is written as B2CActivity.Category.Name. The categories overlap heavily: every value in
 * Application, Directory, Key, Policy and Resource also appears in Authorization, and some
 * Authentication values recur in IdentityProtection and Other. A string alone therefore does not
 * identify which nested class declared it, and lookups keyed on the value would need to tolerate
 * duplicates. Nothing here has state or methods; the constants are fixed at compile time.
 */
namespace Cyverex.ServiceManager.Audit.Contracts;

public static class B2CActivity
{
    /// <summary>
    /// Every value in this class is also declared, under the same identifier, in Authorization, so
    /// B2CActivity.Application.CreateV2Application and
    /// B2CActivity.Authorization.CreateV2Application are equal strings; changing one without the
    /// other makes them diverge.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// Because identical identifiers exist in Application and Authorization, importing both
        /// classes with using static makes the bare name AddV2ApplicationPermissions ambiguous and
        /// the reference fails to compile; qualify it with the nested class instead.
        /// </summary>
        public const string AddV2ApplicationPermissions = "Add v2 application permissions";
        public const string CreateV2Application = "Create v2 application";
        public const string DeleteV2Application = "Delete v2 application";
        public const string DeleteV2ApplicationPermissionGrant = "Delete v2 application permission grant";
        /// <summary>
        /// Contains the text of a neighbour: a substring test for "v2 applications" is true both
        /// for this value and for GetV2Applications, while "v1 application" matches
        /// GetV1Application and GetV1Applications but not this one, so exact equality is needed to
        /// tell them apart.
        /// </summary>
        public const string GetV1AndV2Applications = "Get v1 and v2 applications";
        public const string GetV1Application = "Get v1 application";
        public const string GetV1Applications = "Get v1 applications";
        public const string GetV2Application = "Get v2 application";
        public const string GetV2Applications = "Get v2 applications";
        /// <summary>
        /// This and the next constant share the prefix "Retrieve v2 application " and differ only
        /// in what follows, so a prefix check cannot separate them.
        /// </summary>
        public const string RetrieveV2ApplicationPermissionsGrants = "Retrieve v2 application permissions grants";
        public const string RetrieveV2ApplicationServicePrincipals = "Retrieve v2 application service principals";
        public const string UpdateV2Application = "Update v2 application";
        public const string UpdateV2ApplicationPermissionGrant = "Update v2 application permission grant";
    }

    /// <summary>
    /// Mixes descriptive identifiers with Op-numbered ones. In the shown code an Op number equals
    /// the constant's zero-based position inside its own nested class: here Op0 is the first
    /// member, Op7 the eighth, Op11 the twelfth. The names are fixed identifiers, so inserting or
    /// reordering members leaves them unchanged while the position correspondence no longer holds.
    /// </summary>
    public static class Authentication
    {
        public const string Op0 = "A self-service sign up request was completed";
        /// <summary>
        /// Op names are reused across nested classes with unrelated values: Authentication.Op1
        /// holds this text while Resource.Op1 holds "Check whether the resource name is available",
        /// so an Op identifier means nothing without its class.
        /// </summary>
        public const string Op1 = "An API was called as part of a user flow";
        public const string DeleteAllAvailableStrongAuthenticationDevices = "Delete all available strong authentication devices";
        /// <summary>
        /// EvaluateConditionalAccessPolicies and RemediateUser are also declared in
        /// IdentityProtection with identical text, so either qualified name yields an equal string.
        /// </summary>
        public const string EvaluateConditionalAccessPolicies = "Evaluate conditional access policies";
        public const string ExchangeToken = "Exchange token";
        public const string FederateWithAnIdentityProvider = "Federate with an identity provider";
        public const string GetAvailableStrongAuthenticationDevices = "Get available strong authentication devices";
        /// <summary>
        /// Op7, Op8, Op9 and IssueAnId_tokenToTheApplication all begin with "Issue a", so they
        /// share a prefix; only the id_token one has a descriptive identifier.
        /// </summary>
        public const string Op7 = "Issue a SAML assertion to the application";
        public const string Op8 = "Issue an access token to the application";
        public const string Op9 = "Issue an authorization code to the application";
        public const string IssueAnId_tokenToTheApplication = "Issue an id_token to the application";
        public const string Op11 = "Make phone call to verify phone number";
        public const string RegisterTOTPSecret = "Register TOTP secret";
        public const string RemediateUser = "Remediate user";
        public const string SendSMSToVerifyPhoneNumber = "Send SMS to verify phone number";
        public const string SendVerificationEmail = "Send verification email";
        /// <summary>
        /// Unlike its neighbours, every word in this value is capitalized; ordinal comparison
        /// against "Validate client credentials" returns false, while OrdinalIgnoreCase returns
        /// true.
        /// </summary>
        public const string ValidateClientCredentials = "Validate Client Credentials";
        public const string ValidateLocalAccountCredentials = "Validate local account credentials";
        public const string ValidateUserAuthentication = "Validate user authentication";
        public const string VerifyEmailAddress = "Verify email address";
        public const string VerifyOneTimePassword = "Verify one time password";
        /// <summary>
        /// Worked example for substring matching: a case-insensitive Contains with "verify phone
        /// number" matches this value, SendSMSToVerifyPhoneNumber and Op11, since both others end
        /// in that phrase; an ordinal Contains with the lowercase phrase hits only those two, not
        /// this one.
        /// </summary>
        public const string VerifyPhoneNumber = "Verify phone number";
    }

    /// <summary>
    /// Widest category: every value of Application, Directory, Key, Policy and Resource is repeated
    /// here under the same identifier except for Op-numbered members, which are renumbered by
    /// position, e.g. the policy-key metadata text is Op40 here, Op2 in Key and Op28 in Resource.
    /// Several pairs differ only in letter case, so the comparison mode chosen by callers decides
    /// whether they count as one value or two.
    /// </summary>
    public static class Authorization
    {
        public const string ActivateACustomDomainCertificate = "Activate a custom domain certificate";
        public const string AddApplicationClaimsToUserFlow = "Add application claims to user flow";
        public const string AddV2ApplicationPermissions = "Add v2 application permissions";
        /// <summary>
        /// Same text as Resource.Op1; here it is Op3 because it is the fourth member of this class.
        /// </summary>
        public const string Op3 = "Check whether the resource name is available";
        public const string CreateApiConnector = "Create Api connector";
        public const string CreateAuthenticationEventListener = "Create authenticationEventListener";
        public const string CreateAuthenticationEventsFlow = "Create authenticationEventsFlow";
        public const string CreateCustomDomain = "Create custom domain";
        public const string CreateCustomIdentityProvider = "Create custom identity provider";
        public const string CreateCustomPolicy = "Create custom policy";
        public const string CreateCustomAuthenticationExtension = "Create customAuthenticationExtension";
        /// <summary>
        /// CreateIdentityProvider and CreateIdentityProvider2 differ only in the case of "identity
        /// provider". String.Equals with StringComparison.Ordinal keeps them apart; with
        /// OrdinalIgnoreCase they compare equal, and adding both to a Dictionary built with
        /// StringComparer.OrdinalIgnoreCase throws ArgumentException on the second Add. The same
        /// holds for the Delete, Get, GetIdentityProviders and Update pairs below.
        /// </summary>
        public const string CreateIdentityProvider = "Create identity provider";
        public const string CreateIdentityProvider2 = "Create Identity Provider";
        /// <summary>
        /// Op13 to Op16 hold "Create or update ..." texts; in Resource the same four strings are
        /// Op7 to Op10.
        /// </summary>
        public const string Op13 = "Create or update a B2C directory resource";
        public const string Op14 = "Create or update a B2C directory tenant and resource";
        public const string Op15 = "Create or update a CIAM directory tenant and resource";
        public const string Op16 = "Create or update a Guest Usages resource";
        public const string CreateOrUpdateLocalizedResource = "Create or update localized resource";
        public const string CreatePolicyKey = "Create policy key";
        public const string CreateRestfulProvider = "Create restful provider";
        public const string CreateStarterPack = "Create starter pack";
        public const string CreateUserAttribute = "Create user attribute";
        public const string CreateUserFlow = "Create user flow";
        public const string CreateV2Application = "Create v2 application";
        public const string DeleteApiConnector = "Delete Api connector";
        public const string DeleteAuthenticationEventListener = "Delete authenticationEventListener";
        public const string DeleteAuthenticationEventsFlow = "Delete authenticationEventsFlow";
        public const string DeleteB2CDirectoryResource = "Delete B2C directory resource";
        public const string DeleteCustomPolicy = "Delete custom policy";
        public const string DeleteCustomAuthenticationExtension = "Delete customAuthenticationExtension";
        public const string DeleteGuestUsagesResource = "Delete Guest Usages resource";
        public const string DeleteIdentityProvider = "Delete identity provider";
        public const string DeleteIdentityProvider2 = "Delete Identity Provider";
        public const string DeleteLocalizedResource = "Delete localized resource";
        public const string DeletePolicyKey = "Delete policy key";
        public const string DeleteUserAttribute = "Delete user attribute";
        public const string DeleteUserFlow = "Delete user flow";
        public const string DeleteV2Application = "Delete v2 application";
        public const string DeleteV2ApplicationPermissionGrant = "Delete v2 application permission grant";
        public const string GenerateKey = "Generate key";
        /// <summary>
        /// Op40 matches Key.Op2 and Resource.Op28 exactly; a change to the text must be repeated in
        /// all three to keep them equal.
        /// </summary>
        public const string Op40 = "Get active key metadata from policy key";
        public const string GetAgeGatingConfiguration = "Get age gating configuration";
        public const string GetApiConnector = "Get Api connector";
        public const string GetApiConnectors = "Get Api connectors";
        public const string Op44 = "Get application claims linked to user flow";
        public const string GetAuthenticationFlowsPolicy = "Get authentication flows policy";
        public const string GetAuthenticationEventListener = "Get authenticationEventListener";
        public const string GetAuthenticationEventListeners = "Get authenticationEventListeners";
        public const string GetAuthenticationEventsFlow = "Get authenticationEventsFlow";
        public const string GetAuthenticationEventsFlows = "Get authenticationEventsFlows";
        public const string GetAvailableOutputClaims = "Get available output claims";
        public const string GetB2CDirectoryResource = "Get B2C directory resource";
        /// <summary>
        /// Op52 and Op53 differ only in their last words, "resource group" versus "subscription";
        /// Op54 holds the same text as Resource.Op37.
        /// </summary>
        public const string Op52 = "Get B2C directory resources in a resource group";
        public const string Op53 = "Get B2C directory resources in a subscription";
        public const string Op54 = "Get B2C Tenants where the caller is an administrator";
        public const string GetConfiguredCustomIdentityProviders = "Get configured custom identity providers";
        public const string GetConfiguredIdentityProviders = "Get configured identity providers";
        public const string GetConfiguredLocalIdentityProviders = "Get configured local identity providers";
        public const string GetCustomDomains = "Get custom domains";
        public const string GetCustomIdentityProvider = "Get custom identity provider";
        public const string GetCustomPolicies = "Get custom policies";
        public const string GetCustomPolicy = "Get custom policy";
        public const string GetCustomPolicyMetadata = "Get custom policy metadata";
        public const string GetCustomAuthenticationExtension = "Get customAuthenticationExtension";
        public const string GetCustomAuthenticationExtensions = "Get customAuthenticationExtensions";
        public const string GetGuestUsagesResource = "Get Guest Usages resource";
        /// <summary>
        /// Op66 and Op67 mirror Op52 and Op53 for Guest Usages and equal Resource.Op46 and
        /// Resource.Op47.
        /// </summary>
        public const string Op66 = "Get Guest Usages resources in a resource group";
        public const string Op67 = "Get Guest Usages resources in a subscription";
        public const string GetIdentityProvider = "Get identity provider";
        public const string GetIdentityProvider2 = "Get Identity Provider";
        public const string GetIdentityProviderTypes = "Get identity provider types";
        public const string GetIdentityProviders = "Get identity providers";
        public const string GetIdentityProviders2 = "Get Identity Providers";
        public const string GetListOfTenants = "Get list of tenants";
        public const string GetLocalizedResource = "Get localized resource";
        public const string GetOnAttributeCollectionStartCustomExtension = "Get OnAttributeCollectionStartCustomExtension";
        public const string GetOnAttributeCollectionSubmitCustomExtension = "Get OnAttributeCollectionSubmitCustomExtension";
        public const string GetOnPageRenderStartCustomExtension = "Get OnPageRenderStartCustomExtension";
        public const string Op78 = "Get operation status for an async operation";
        /// <summary>
        /// The value contains a period, as does Resource's copy; a pattern built from it with Regex
        /// must escape the dot, or it would also match any character in that position.
        /// </summary>
        public const string GetOperationsOfMicrosoftAzureActiveDirectoryResourceProvider = "Get operations of Microsoft.AzureActiveDirectory resource provider";
        public const string GetPolicyKey = "Get policy key";
        public const string GetPolicyKeys = "Get policy keys";
        public const string GetResourcePropertiesOfATenant = "Get resource properties of a tenant";
        public const string GetRestfulProvider = "Get restful provider";
        public const string GetRestfulProviders = "Get restful providers";
        public const string GetSupportedCultures = "Get supported cultures";
        public const string GetSupportedIdentityProviders = "Get supported identity providers";
        public const string GetSupportedPageContracts = "Get supported page contracts";
        public const string GetTenantDetails = "Get tenant details";
        public const string GetTenantDomains = "Get tenant domains";
        /// <summary>
        /// The Get form includes "the" while the matching Update form does not, so deriving one
        /// text from the other by swapping the verb gives "Update the authenticationEventsPolicy",
        /// which matches neither constant.
        /// </summary>
        public const string GetTheAuthenticationEventsPolicy = "Get the authenticationEventsPolicy";
        public const string GetUserAttribute = "Get user attribute";
        public const string GetUserAttributes = "Get user attributes";
        public const string GetUserFlow = "Get user flow";
        public const string GetUserFlows = "Get user flows";
        public const string GetV1AndV2Applications = "Get v1 and v2 applications";
        public const string GetV1Application = "Get v1 application";
        public const string GetV1Applications = "Get v1 applications";
        public const string GetV2Application = "Get v2 application";
        public const string GetV2Applications = "Get v2 applications";
        public const string InitializeTenant = "Initialize tenant";
        /// <summary>
        /// ValidateMoveResources ends with this text in lower case, "move resources", so an
        /// OrdinalIgnoreCase EndsWith("Move resources") is true for both values.
        /// </summary>
        public const string MoveResources = "Move resources";
        public const string RemoveApplicationClaimFromUserFlow = "Remove application claim from user flow";
        public const string RestorePolicyKey = "Restore policy key";
        public const string RetrieveV2ApplicationPermissionsGrants = "Retrieve v2 application permissions grants";
        public const string RetrieveV2ApplicationServicePrincipals = "Retrieve v2 application service principals";
        public const string UpdateAB2CDirectoryResource = "Update a B2C directory resource";
        public const string UpdateAGuestUsagesResource = "Update a Guest Usages resource";
        public const string UpdateAgeGatingConfiguration = "Update age gating configuration";
        public const string UpdateApiConnector = "Update Api connector";
        public const string UpdateAuthenticationFlowsPolicy = "Update authentication flows policy";
        public const string UpdateAuthenticationEventListener = "Update authenticationEventListener";
        public const string UpdateAuthenticationEventsFlow = "Update authenticationEventsFlow";
        public const string UpdateAuthenticationEventsPolicy = "Update authenticationEventsPolicy";
        public const string UpdateCustomIdentityProvider = "Update custom identity provider";
        public const string UpdateCustomPolicy = "Update custom policy";
        public const string UpdateCustomAuthenticationExtension = "Update customAuthenticationExtension";
        public const string UpdateIdentityProvider = "Update identity provider";
        public const string UpdateIdentityProvider2 = "Update Identity Provider";
        public const string UpdateLocalIdentityProvider = "Update local identity provider";
        public const string UpdateOnAttributeCollectionStartCustomExtension = "Update OnAttributeCollectionStartCustomExtension";
        public const string UpdateOnAttributeCollectionSubmitCustomExtension = "Update OnAttributeCollectionSubmitCustomExtension";
        public const string UpdateOnPageRenderStartCustomExtension = "Update OnPageRenderStartCustomExtension";
        public const string UpdatePolicyKey = "Update policy key";
        public const string UpdateRestfulProvider = "Update restful provider";
        public const string UpdateSubscriptionStatus = "Update subscription status";
        public const string UpdateUserAttribute = "Update user attribute";
        public const string UpdateUserFlow = "Update user flow";
        public const string UpdateV2Application = "Update v2 application";
        public const string UpdateV2ApplicationPermissionGrant = "Update v2 application permission grant";
        /// <summary>
        /// "into policy key" contains "to policy key", so an ordinal EndsWith("to policy key") is
        /// true for all three upload values, including UploadSecretIntoPolicyKey.
        /// </summary>
        public const string UploadCertificateToPolicyKey = "Upload certificate to policy key";
        public const string UploadKeyToPolicyKey = "Upload key to policy key";
        public const string UploadSecretIntoPolicyKey = "Upload secret into policy key";
        /// <summary>
        /// ValidateCustomExtensionAuthenticationConfiguration and ValidateMoveResources are the two
        /// Validate texts here; both also exist under the same identifiers in Policy and Resource
        /// respectively.
        /// </summary>
        public const string ValidateCustomExtensionAuthenticationConfiguration = "Validate customExtension authenticationConfiguration";
        public const string ValidateMoveResources = "Validate move resources";
    }

    /// <summary>
    /// Every constant here is repeated in Authorization with the same identifier and text.
    /// </summary>
    public static class Directory
    {
        public const string ActivateACustomDomainCertificate = "Activate a custom domain certificate";
        public const string CreateCustomDomain = "Create custom domain";
        public const string GetAgeGatingConfiguration = "Get age gating configuration";
        public const string GetCustomDomains = "Get custom domains";
        public const string GetListOfTenants = "Get list of tenants";
        public const string GetResourcePropertiesOfATenant = "Get resource properties of a tenant";
        public const string GetTenantDetails = "Get tenant details";
        public const string GetTenantDomains = "Get tenant domains";
        public const string InitializeTenant = "Initialize tenant";
        public const string UpdateAgeGatingConfiguration = "Update age gating configuration";
    }

    /// <summary>
    /// Both constants duplicate Authentication members of the same name and value; this class is a
    /// second grouping of those two strings, not a different value.
    /// </summary>
    public static class IdentityProtection
    {
        public const string EvaluateConditionalAccessPolicies = "Evaluate conditional access policies";
        public const string RemediateUser = "Remediate user";
    }

    /// <summary>
    /// Every value here also appears in Authorization; Resource has six of them but lacks
    /// RestorePolicyKey and UploadKeyToPolicyKey.
    /// </summary>
    public static class Key
    {
        public const string CreatePolicyKey = "Create policy key";
        public const string DeletePolicyKey = "Delete policy key";
        /// <summary>
        /// Op2 is the third member here; the identical text is Op40 in Authorization and Op28 in
        /// Resource.
        /// </summary>
        public const string Op2 = "Get active key metadata from policy key";
        public const string GetPolicyKey = "Get policy key";
        public const string GetPolicyKeys = "Get policy keys";
        public const string RestorePolicyKey = "Restore policy key";
        public const string UploadKeyToPolicyKey = "Upload key to policy key";
        public const string UploadSecretIntoPolicyKey = "Upload secret into policy key";
    }

    /// <summary>
    /// GenerateOneTimePassword appears only in this class, while VerifyOneTimePassword repeats
    /// Authentication's member of the same name.
    /// </summary>
    public static class Other
    {
        public const string GenerateOneTimePassword = "Generate one time password";
        public const string VerifyOneTimePassword = "Verify one time password";
    }

    /// <summary>
    /// Every value is also in Authorization under the same identifier. The nested name Policy also
    /// exists in ConditionalAccessActivity, so referring to this one as B2CActivity.Policy keeps
    /// the two apart.
    /// </summary>
    public static class Policy
    {
        public const string CreateAuthenticationEventListener = "Create authenticationEventListener";
        public const string CreateAuthenticationEventsFlow = "Create authenticationEventsFlow";
        public const string CreateCustomAuthenticationExtension = "Create customAuthenticationExtension";
        public const string DeleteAuthenticationEventListener = "Delete authenticationEventListener";
        public const string DeleteAuthenticationEventsFlow = "Delete authenticationEventsFlow";
        public const string DeleteCustomAuthenticationExtension = "Delete customAuthenticationExtension";
        public const string GetAuthenticationEventListener = "Get authenticationEventListener";
        public const string GetAuthenticationEventListeners = "Get authenticationEventListeners";
        public const string GetAuthenticationEventsFlow = "Get authenticationEventsFlow";
        public const string GetAuthenticationEventsFlows = "Get authenticationEventsFlows";
        public const string GetCustomAuthenticationExtension = "Get customAuthenticationExtension";
        public const string GetCustomAuthenticationExtensions = "Get customAuthenticationExtensions";
        public const string GetOnAttributeCollectionStartCustomExtension = "Get OnAttributeCollectionStartCustomExtension";
        public const string GetOnAttributeCollectionSubmitCustomExtension = "Get OnAttributeCollectionSubmitCustomExtension";
        public const string GetOnPageRenderStartCustomExtension = "Get OnPageRenderStartCustomExtension";
        public const string GetTheAuthenticationEventsPolicy = "Get the authenticationEventsPolicy";
        public const string UpdateAuthenticationEventListener = "Update authenticationEventListener";
        public const string UpdateAuthenticationEventsFlow = "Update authenticationEventsFlow";
        public const string UpdateAuthenticationEventsPolicy = "Update authenticationEventsPolicy";
        public const string UpdateCustomAuthenticationExtension = "Update customAuthenticationExtension";
        public const string UpdateOnAttributeCollectionStartCustomExtension = "Update OnAttributeCollectionStartCustomExtension";
        public const string UpdateOnAttributeCollectionSubmitCustomExtension = "Update OnAttributeCollectionSubmitCustomExtension";
        public const string UpdateOnPageRenderStartCustomExtension = "Update OnPageRenderStartCustomExtension";
        public const string ValidateCustomExtensionAuthenticationConfiguration = "Validate customExtension authenticationConfiguration";
    }

    /// <summary>
    /// Every value here also appears in Authorization, but Op-numbered members carry different
    /// numbers, since each class numbers by its own positions.
    /// </summary>
    public static class Resource
    {
        public const string AddApplicationClaimsToUserFlow = "Add application claims to user flow";
        /// <summary>
        /// Op1 here and Authentication.Op1 share a name but hold different text.
        /// </summary>
        public const string Op1 = "Check whether the resource name is available";
        public const string CreateApiConnector = "Create Api connector";
        public const string CreateCustomIdentityProvider = "Create custom identity provider";
        public const string CreateCustomPolicy = "Create custom policy";
        public const string CreateIdentityProvider = "Create identity provider";
        public const string CreateIdentityProvider2 = "Create Identity Provider";
        /// <summary>
        /// Op7 to Op10 equal Authorization's Op13 to Op16; Authentication also has an Op7, Op8 and
        /// Op9 with unrelated values.
        /// </summary>
        public const string Op7 = "Create or update a B2C directory resource";
        public const string Op8 = "Create or update a B2C directory tenant and resource";
        public const string Op9 = "Create or update a CIAM directory tenant and resource";
        public const string Op10 = "Create or update a Guest Usages resource";
        public const string CreateOrUpdateLocalizedResource = "Create or update localized resource";
        public const string CreatePolicyKey = "Create policy key";
        public const string CreateRestfulProvider = "Create restful provider";
        public const string CreateStarterPack = "Create starter pack";
        public const string CreateUserAttribute = "Create user attribute";
        public const string CreateUserFlow = "Create user flow";
        public const string DeleteApiConnector = "Delete Api connector";
        public const string DeleteB2CDirectoryResource = "Delete B2C directory resource";
        public const string DeleteCustomPolicy = "Delete custom policy";
        public const string DeleteGuestUsagesResource = "Delete Guest Usages resource";
        public const string DeleteIdentityProvider = "Delete identity provider";
        public const string DeleteIdentityProvider2 = "Delete Identity Provider";
        public const string DeleteLocalizedResource = "Delete localized resource";
        public const string DeletePolicyKey = "Delete policy key";
        public const string DeleteUserAttribute = "Delete user attribute";
        public const string DeleteUserFlow = "Delete user flow";
        public const string GenerateKey = "Generate key";
        /// <summary>
        /// Op28, Op31 and the Op35 to Op37 group correspond by value to Authorization's Op40, Op44
        /// and Op52 to Op54, the numbers differing because fewer members precede them in this
        /// class.
        /// </summary>
        public const string Op28 = "Get active key metadata from policy key";
        public const string GetApiConnector = "Get Api connector";
        public const string GetApiConnectors = "Get Api connectors";
        public const string Op31 = "Get application claims linked to user flow";
        public const string GetAuthenticationFlowsPolicy = "Get authentication flows policy";
        public const string GetAvailableOutputClaims = "Get available output claims";
        public const string GetB2CDirectoryResource = "Get B2C directory resource";
        public const string Op35 = "Get B2C directory resources in a resource group";
        public const string Op36 = "Get B2C directory resources in a subscription";
        public const string Op37 = "Get B2C Tenants where the caller is an administrator";
        public const string GetConfiguredCustomIdentityProviders = "Get configured custom identity providers";
        public const string GetConfiguredIdentityProviders = "Get configured identity providers";
        public const string GetConfiguredLocalIdentityProviders = "Get configured local identity providers";
        public const string GetCustomIdentityProvider = "Get custom identity provider";
        public const string GetCustomPolicies = "Get custom policies";
        public const string GetCustomPolicy = "Get custom policy";
        public const string GetCustomPolicyMetadata = "Get custom policy metadata";
        public const string GetGuestUsagesResource = "Get Guest Usages resource";
        public const string Op46 = "Get Guest Usages resources in a resource group";
        public const string Op47 = "Get Guest Usages resources in a subscription";
        public const string GetIdentityProvider = "Get identity provider";
        public const string GetIdentityProvider2 = "Get Identity Provider";
        public const string GetIdentityProviderTypes = "Get identity provider types";
        public const string GetIdentityProviders = "Get identity providers";
        public const string GetIdentityProviders2 = "Get Identity Providers";
        public const string GetLocalizedResource = "Get localized resource";
        /// <summary>
        /// Op54 here is "Get operation status for an async operation", while Authorization.Op54 is
        /// the B2C-tenants-administrator text, so matching Op names across classes gives a
        /// different string.
        /// </summary>
        public const string Op54 = "Get operation status for an async operation";
        public const string GetOperationsOfMicrosoftAzureActiveDirectoryResourceProvider = "Get operations of Microsoft.AzureActiveDirectory resource provider";
        public const string GetPolicyKey = "Get policy key";
        public const string GetPolicyKeys = "Get policy keys";
        public const string GetRestfulProvider = "Get restful provider";
        public const string GetRestfulProviders = "Get restful providers";
        public const string GetSupportedCultures = "Get supported cultures";
        public const string GetSupportedIdentityProviders = "Get supported identity providers";
        public const string GetSupportedPageContracts = "Get supported page contracts";
        public const string GetUserAttribute = "Get user attribute";
        public const string GetUserAttributes = "Get user attributes";
        public const string GetUserFlow = "Get user flow";
        public const string GetUserFlows = "Get user flows";
        public const string MoveResources = "Move resources";
        public const string RemoveApplicationClaimFromUserFlow = "Remove application claim from user flow";
        public const string UpdateAB2CDirectoryResource = "Update a B2C directory resource";
        public const string UpdateAGuestUsagesResource = "Update a Guest Usages resource";
        public const string UpdateApiConnector = "Update Api connector";
        public const string UpdateAuthenticationFlowsPolicy = "Update authentication flows policy";
        public const string UpdateCustomIdentityProvider = "Update custom identity provider";
        public const string UpdateCustomPolicy = "Update custom policy";
        public const string UpdateIdentityProvider = "Update identity provider";
        public const string UpdateIdentityProvider2 = "Update Identity Provider";
        public const string UpdateLocalIdentityProvider = "Update local identity provider";
        public const string UpdatePolicyKey = "Update policy key";
        public const string UpdateRestfulProvider = "Update restful provider";
        public const string UpdateSubscriptionStatus = "Update subscription status";
        public const string UpdateUserAttribute = "Update user attribute";
        public const string UpdateUserFlow = "Update user flow";
        public const string UploadCertificateToPolicyKey = "Upload certificate to policy key";
        /// <summary>
        /// Resource keeps this upload value and UploadCertificateToPolicyKey but has no
        /// UploadKeyToPolicyKey, unlike Authorization and Key.
        /// </summary>
        public const string UploadSecretIntoPolicyKey = "Upload secret into policy key";
        public const string ValidateMoveResources = "Validate move resources";
    }
}

/*
 * Defines activity-name constants for authentication methods, split into User security-info events
 * and Application policy and service calls. The User values describe registration, update, review
 * and deletion of security info, by the user or by an admin. The Application values are either a
 * plain policy phrase or an HTTP verb followed by a type and method name, such as POST
 * Tenant.CreateGreeting. All members are const strings for callers to compare or assign.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AuthenticationMethodsActivity
    {
        /// <summary>
        /// User holds both user-initiated events and three Admin events that use the same verbs:
        /// deleted, registered and updated.
        /// </summary>
        public static class User
        {
            public const string UserDeletedSecurityInfo = " User deleted security info";
            public const string UserRegisteredSecurityInfo = " User registered security info";
            public const string UserUpdatedSecurityInfo = " User updated security info";
            public const string AdminDeletedSecurityInfo = "Admin deleted security info";
            public const string AdminRegisteredSecurityInfo = "Admin registered security info";
            public const string AdminUpdatedSecurityInfo = "Admin updated security info";
            public const string UserCancelledSecurityInfoRegistration = "User cancelled security info registration";
            public const string UserChangedDefaultSecurityInfo = "User changed default security info";
            /// <summary>
            /// UserDeletedSecurityInfo2 and UserRegisteredSecurityInfo2 differ from
            /// UserDeletedSecurityInfo and UserRegisteredSecurityInfo only by the leading space in
            /// the latter, so the two members of each pair match different texts.
            /// </summary>
            public const string UserDeletedSecurityInfo2 = "User deleted security info";
            public const string UserRegisteredAllRequiredSecurityInfo = "User registered all required security info";
            public const string UserRegisteredSecurityInfo2 = "User registered security info";
            public const string UserReviewedSecurityInfo = "User reviewed security info";
            public const string UserStartedSecurityInfoRegistration = "User started security info registration";
        }
        /// <summary>
        /// Application mixes policy phrases with verb-prefixed call names, and every prefixed value
        /// starts with DELETE, PATCH or POST.
        /// </summary>
        public static class Application
        {
            /// <summary>
            /// The five phrase-style values name Authentication Methods and Authentication Strength
            /// policy changes in title case.
            /// </summary>
            public const string AuthenticationMethodsPolicyReset = "Authentication Methods Policy Reset";
            public const string AuthenticationMethodsPolicyUpdate = "Authentication Methods Policy Update";
            public const string AuthenticationStrengthPolicyCreate = "Authentication Strength Policy Create";
            public const string AuthenticationStrengthPolicyDelete = "Authentication Strength Policy Delete";
            public const string AuthenticationStrengthPolicyUpdate = "Authentication Strength Policy Update";
            /// <summary>
            /// Prefixed values put the dotted Type.Method form after a single space, so splitting
            /// on the first space gives the verb and the call name; for example, PATCH Tenant.Patch
            /// splits into PATCH and Tenant.Patch.
            /// </summary>
            public const string DELETEAuthenticationStrengthsPolicyDeleteCustomAuthenticationStrengthsPolicyAsync = "DELETE AuthenticationStrengthsPolicy.DeleteCustomAuthenticationStrengthsPolicyAsync";
            public const string DELETESubscriptionDeleteProviders = "DELETE Subscription.DeleteProviders";
            public const string DELETETenantDeleteAgentStatuses = "DELETE Tenant.DeleteAgentStatuses";
            public const string DELETETenantDeleteCaches = "DELETE Tenant.DeleteCaches";
            public const string DELETETenantDeleteGreetings = "DELETE Tenant.DeleteGreetings";
            public const string PATCHAuthenticationStrengthsPolicyUpdateCustomAuthenticationStrengthsPolicyAsync = "PATCH AuthenticationStrengthsPolicy.UpdateCustomAuthenticationStrengthsPolicyAsync";
            public const string PATCHTenantPatch = "PATCH Tenant.Patch";
            public const string PATCHTenantPatchCaches = "PATCH Tenant.PatchCaches";
            public const string PATCHTenantPatchReplication = "PATCH Tenant.PatchReplication";
            public const string POSTAuthenticationStrengthsPolicyCreateCustomAuthenticationStrengthPolicyAsync = "POST AuthenticationStrengthsPolicy.CreateCustomAuthenticationStrengthPolicyAsync";
            public const string POSTSoundFilePost = "POST SoundFile.Post";
            public const string POSTSubscriptionCreateProvider = "POST Subscription.CreateProvider";
            public const string POSTSubscriptionCreateSubscription = "POST Subscription.CreateSubscription";
            /// <summary>
            /// The Tenant create and remove values for blocked and bypassed users cover the same
            /// actions as the Add blocked user and Add bypass user policy texts, but the strings
            /// differ, so the two sets never compare equal.
            /// </summary>
            public const string POSTTenantCreateBlockedUser = "POST Tenant.CreateBlockedUser";
            public const string POSTTenantCreateBypassedUser = "POST Tenant.CreateBypassedUser";
            public const string POSTTenantCreateCacheConfig = "POST Tenant.CreateCacheConfig";
            public const string POSTTenantCreateGreeting = "POST Tenant.CreateGreeting";
            public const string POSTTenantCreateOemTenant = "POST Tenant.CreateOemTenant";
            public const string POSTTenantCreateTenant = "POST Tenant.CreateTenant";
            public const string POSTTenantGenerateNewActivationCredentials = "POST Tenant.GenerateNewActivationCredentials";
            public const string POSTTenantRemoveBlockedUser = "POST Tenant.RemoveBlockedUser";
            public const string POSTTenantRemoveBypassedUser = "POST Tenant.RemoveBypassedUser";
            /// <summary>
            /// The two password reset calls differ only in OnMethods versus OnPasswordMethods.
            /// </summary>
            public const string POSTUserAuthMethodResetPasswordOnMethods = "POST UserAuthMethod.ResetPasswordOnMethods";
            public const string POSTUserAuthMethodResetPasswordOnPasswordMethods = "POST UserAuthMethod.ResetPasswordOnPasswordMethods";
        }

    }
}

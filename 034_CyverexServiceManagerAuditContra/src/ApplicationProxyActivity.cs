/*
 * Defines activity-name constants for application proxy, feature rollout, single sign-on and
 * connector group activities, grouped by target kind in nested static classes. Each value is a
 * const display string that callers compare or assign; no logic runs here.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class ApplicationProxyActivity
    {
        /// <summary>
        /// The member names are short, but the values carry the full phrase; for example, Add holds
        /// Add application.
        /// </summary>
        public static class Application
        {
            public const string Add = "Add application";
            public const string Delete = "Delete application";
            public const string Update = "Update application";
        }
        /// <summary>
        /// Create, update and delete of a feature rollout policy, plus adding or removing a group
        /// in a feature rollout.
        /// </summary>
        public static class Authentication
        {
            public const string AddAGroupToFeatureRollout = "Add a group to feature rollout";
            public const string CreateRolloutPolicyForFeature = "Create rollout policy for feature";
            public const string DeleteRolloutPolicyOfFeature = "Delete rollout policy of feature";
            public const string RemoveAGroupFromFeatureRollout = "Remove a group from feature rollout";
            public const string UpdateRolloutPolicyOfFeature = "Update rollout policy of feature";
        }
        /// <summary>
        /// Every Disable value here has an Enable value to match; Op2 and Op6 add a per-domain
        /// suffix to the Desktop Sso pair.
        /// </summary>
        public static class Directory
        {
            public const string DisableApplicationProxy = "Disable application proxy";
            public const string DisableDesktopSso = "Disable Desktop Sso";
            public const string Op2 = "Disable Desktop Sso for a specific domain";
            public const string DisablePassthroughAuthentication = "Disable passthrough authentication";
            public const string EnableApplicationProxy = "Enable application proxy";
            public const string EnableDesktopSso = "Enable Desktop Sso";
            public const string Op6 = "Enable Desktop Sso for a specific domain";
            public const string EnablePassthroughAuthentication = "Enable passthrough authentication";
        }
        public static class Resource
        {
            /// <summary>
            /// Connector and SSL binding actions; values keep Connector Group capitalised exactly
            /// as written.
            /// </summary>
            public const string AddAConnectorToConnectorGroup = "Add a Connector to Connector Group";
            public const string AddApplicationSSLCertificate = "Add application SSL certificate";
            public const string AddConnectorGroup = "Add Connector Group";
            public const string DeleteConnectorGroup = "Delete Connector Group";
            public const string DeleteSSLBinding = "Delete SSL binding";
            public const string RegisterConnector = "Register connector";
            public const string UpdateConnectorGroup = "Update Connector Group";
        }
    }
}

namespace Cyverex.ServiceManager.Audit.Contracts;

/// <summary>
/// HybridAuthenticationService Activities
/// </summary>
public static class HybridAuthenticationActivity
{
    /// <summary>
    /// Authentication
    /// </summary>
    public static class Authentication
    {
        /// <summary>
        /// Add user to feature rollout
        /// </summary>
        public const string AddUserToFeatureRollout = "Add user to feature rollout";
        /// <summary>
        /// Remove user from feature rollout
        /// </summary>
        public const string RemoveUserFromFeatureRollout = "Remove user from feature rollout";
    }
}

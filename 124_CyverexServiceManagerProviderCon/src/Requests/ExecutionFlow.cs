namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Represents the request execution flow.
    /// </summary>
    public enum ExecutionFlow
    {
        /// <summary>
        /// It executes the request with all possible enrichments/filters/policies.
        /// </summary>
        Default,

        /// <summary>
        /// It executes only SOME system filters and enrichments. (default)
        /// </summary>
        SystemPolicies,

        /// <summary>
        /// It executes the request without applying the policies.
        /// </summary>
        SkipPolicies,

        /// <summary>
        /// It executes the request in crititcal mode.
        /// </summary>
        Critical,

        /// <summary>
        /// Intended for external communications such as notifications and webhooks.
        /// </summary>
        External
    }
}

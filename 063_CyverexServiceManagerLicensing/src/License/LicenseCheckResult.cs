namespace Cyverex.ServiceManager.Licensing.License
{
    using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;

    /// <summary>
    /// Represents the result of license check.
    /// </summary>
    public class LicenseCheckResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the license is valid.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the license is expired.
        /// </summary>
        public bool Expired { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the aggregate count of hybrid accounts exceeds the limit of allowed number.
        /// </summary>
        public bool HybridCountExceeded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the aggregate count of non hybrid accounts exceeds the limit of allowed number.
        /// </summary>
        public bool NonHybridCountExceeded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the license is in freeware mode.
        /// </summary>
        public bool IsFreeWareMode { get; set; }

        /// <summary>
        /// Gets or sets a number of hybrid accounts.
        /// </summary>
        public int HybridAccountsCount { get; set; }

        /// <summary>
        /// Gets or sets a number of non hybrid accounts.
        /// </summary>
        public int NonHybridAccountsCount { get; set; }

        /// <summary>
        /// Gets or sets teh count of days before license expiration.
        /// </summary>
        public int DaysBeforeExpiration { get; set; }

        /// <summary>
        /// Gets or sets a license data.
        /// </summary>
        public LicenseData? License { get; set; }

        /// <summary>
        /// Gets or sets the license message.
        /// </summary>
        public string? LicenseMessage { get; set; }

        /// <summary>
        /// Gets or sets the message for alert notification.
        /// </summary>
        public string? LicenseAlert { get; set; }

        /// <summary>
        /// Gets or sets the subscription status.
        /// </summary>
        public subscriptionStatus SubscriptionStatus { get; set; }

        /// <summary>
        /// Gets or sets the status message.
        /// </summary>
        public string? StatusMessage { get; set; }
    }
}

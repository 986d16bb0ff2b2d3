namespace Cyverex.ServiceManager.Licensing.Contracts.Models
{
    /// <summary>
    /// Subscription specific settings.
    /// </summary>
    public class SubscriptionSettings
    {
        /// <summary>
        /// What is the default endpoint for subscription URL.
        /// </summary>
        public string Endpoint { get; set; } = "https://subscription-redirect.example/SFRedirect";
    }
}

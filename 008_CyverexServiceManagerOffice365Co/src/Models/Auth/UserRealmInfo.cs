namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The realm of a sign-in name: its account type ("Managed", "Federated" or "Unknown"), its domain and the
    /// tenant of that domain.
    /// </summary>
    public class UserRealmInfo
    {
        public string AccountType { get; set; }

        public string DomainName { get; set; }

        public string TenantId { get; set; }
    }
}

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// A tenant's id and its initial (or else default) domain name.
    /// </summary>
    public class TenantInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}

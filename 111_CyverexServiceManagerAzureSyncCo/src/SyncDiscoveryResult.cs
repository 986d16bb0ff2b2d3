/*
 * One DiscoverAsync result: a discovered SyncServer paired with its domain, computer and tenant
 * identifiers, and further domain ids.
 */
namespace Cyverex.ServiceManager.AzureSync.Contracts
{
    using System.Collections.Generic;

    public class SyncDiscoveryResult
    {
        public SyncServer Server { get; set; }

        public string ServerDomainId { get; set; }

        public string ComputerId { get; set; }

        public string TenantId { get; set; }

        public IEnumerable<string> DomainIds { get; set; }
    }
}

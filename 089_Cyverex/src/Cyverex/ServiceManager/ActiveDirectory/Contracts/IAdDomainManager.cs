/*
 * Looks up, connects and lists Active Directory domains and their forests. Domains are found by
 * id, by name or by the distinguished name of an entity inside them, and partitions and forest
 * information are resolved the same way. ConnectDomainAsync takes a DNS name and credentials,
 * while ResetConnectionAsync and IsDisabledAsync work on a domain id. Several lookups come as Get
 * and TryGet pairs, and the forest-scoped calls take a forest name or id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IAdDomainManager
    {
        Task<AdDomain> GetByIdAsync(string id);

        Task<AdDomain> TryGetByIdAsync(string id);

        Task<AdDomain> GetByEntityDistiguishedNameAsync(string distinguishedName, string forestName = null);

        Task<Partition> GetEntityPartitionAsync(string distinguishedName, string forestName = null);

        Task<AdDomain> TryGetByNameAsync(string name);

        /// <summary>
        /// distinguishedName defaults to null, so a caller may connect with only a DNS name, user
        /// and password.
        /// </summary>
        Task<AdDomain> ConnectDomainAsync(string dnsName, string user, string password, string distinguishedName = null);

        Task ResetConnectionAsync(string domainId);

        Task<IEnumerable<AdDomain>> GetAllDomainsAsync();

        Task<IEnumerable<AdDomain>> GetForestDomainsAsync(string forestName);

        Task<IEnumerable<AdController>> GetControllersAsync(string domainId);

        Task<IEnumerable<AdController>> GetForestControllersAsync(string forest);

        Task<Partition> TryGetPartitionAsync(string domainId);

        Task<ForestInfo> GetDomainForestInfoAsync(string id);

        Task<ForestInfo> GetForestInfoAsync(string forestId);

        Task<ForestInfo> TryGetForestInfoAsync(string forestId);

        Task<IEnumerable<Forest>> GetForestsAsync(string id = null);

        Task<ReadOnlyDomain> TryGetUnreachableAsync(string id);

        Task<bool> IsDisabledAsync(string id);
    }
}

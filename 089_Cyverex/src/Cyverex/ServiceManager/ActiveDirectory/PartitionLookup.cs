/*
 * Caches partitions resolved from object distinguished names, so repeated lookups within one
 * partition avoid calling IAdDomainManager. Entries are read under the partition DN computed from
 * the object DN and written under the partition's ContextName; Reset empties the cache.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class PartitionLookup : IPartitionLookup
    {
        private readonly IAdDomainManager domainManager;
        /// <summary>
        /// Concurrent so that parallel requests can read and add entries; keys compare without
        /// regard to case.
        /// </summary>
        private readonly ConcurrentDictionary<string, Partition> partitions = new ConcurrentDictionary<string, Partition>(System.StringComparer.OrdinalIgnoreCase);

        public PartitionLookup(IAdDomainManager domainManager)
        {
            this.domainManager = domainManager;
        }

        public void Reset()
        {
            this.partitions.Clear();
        }

        /// <summary>Automatically computes base, and resolves the domain.</summary>
        public async Task<Partition> GetByObjectDnAsync(string dn, string? forestName)
        {
            // A null or empty DN returns null without any lookup.
            if (string.IsNullOrEmpty(dn))
            {
                return null;
            }

            Partition partition = null;
            string partitionBase = AdUtils.GetPartionDnFromDn(dn);
            if (partitionBase != null)
            {
                // When GetPartionDnFromDn returns null, the cache is bypassed and the domain
                // manager is asked every time.
                this.partitions.TryGetValue(partitionBase, out partition);
            }

            if (partition == null)
            {
                // A null result, or one with no ContextName, is not cached. TryAdd keeps the first
                // entry stored under a given name.
                partition = await domainManager.GetEntityPartitionAsync(dn, forestName);
                if (partition?.ContextName != null)
                {
                    this.partitions.TryAdd(partition.ContextName, partition);
                }
            }

            return partition;
        }
    }
}

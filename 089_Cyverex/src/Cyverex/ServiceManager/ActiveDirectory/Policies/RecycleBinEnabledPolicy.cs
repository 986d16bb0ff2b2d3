/*
 * Adds recycleBinEnabled to gets of managed partition and live AD partition objects. PostGetAsync
 * calls IsRecycleBinEnabledAsync with the path's last key. That method reads the flag from the
 * domain's forest info once per id and caches it in a ConcurrentDictionary for the life of the
 * policy.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using Microsoft.OData.Edm;
    using Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Constants;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.ActiveDirectory.Contracts;
    using Cyverex.ServiceManager.Policy.Contracts;

    sealed class RecycleBinEnabledPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        private readonly IEdmEntityType managedPartitionType;
        private readonly IEdmEntityType liveDomainType;
        private readonly IAdDomainManager domainManager;
        /// <summary>
        /// Cache keyed by the path's last key. This class only adds entries; it never replaces or
        /// removes them, so the first value read for an id is kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> recycleBinEnabled;

        public RecycleBinEnabledPolicy(log4net.ILog logger, ISchema schema, IAdDomainManager domainManager) : 
            base (logger, PolicyType.Enricher, BuiltinPolicyId.RecycleBinEnabled)
        {
            this.domainManager = domainManager;
            this.recycleBinEnabled = new ConcurrentDictionary<string, bool>();
            this.managedPartitionType = schema.GetEntityType("cyverex.graph.managedPartition");
            this.liveDomainType
                = schema.GetEntityType("microsoft.ad.msAdPartition");
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // Runs only for partition types, and only when all attributes are selected or
            // recycleBinEnabled is selected by name.
            if (IsDomainRequest(request) && (request.Attributes.IsAllSelected || request.Attributes.IsSelected("recycleBinEnabled")))
            {
                var entity = request.GetResponse().Item;
                bool isEnabled = await IsRecycleBinEnabledAsync(request.Path.LastKey);
                entity.Set("recycleBinEnabled", isEnabled);
            }
        }

        private async Task<bool> IsRecycleBinEnabledAsync(string id)
        {
            if (!recycleBinEnabled.TryGetValue(id, out bool isEnabled))
            {
                var info = await domainManager.GetDomainForestInfoAsync(id);
                isEnabled = info.RecycleBinEnabled;
                // Two concurrent misses may both query. TryAdd keeps whichever value is stored
                // first, and each caller returns its own result.
                recycleBinEnabled.TryAdd(id, isEnabled);
            }

            return isEnabled;
        }

        private bool IsDomainRequest(Request request)
        {
            return request.EntityType == managedPartitionType || request.EntityType == liveDomainType;
        }
    }
}

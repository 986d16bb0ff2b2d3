/*
 * Sets a "hardDeleted" flag on objects returned by get requests once the read has finished. For
 * non-delta reads it only fills in false when the flag has no value. For delta reads it sets true
 * in two cases: Azure AD directory objects that the delta marks as hard-deleted, and AD directory
 * objects that are recycled in a domain with the recycle bin enabled. Each domain's recycle-bin
 * setting is fetched once through the request service and then kept in a dictionary that persists
 * across requests.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using static Cyverex.ServiceManager.Schema.Contracts.Extensions.ModelExtension;
using Microsoft.OData.Edm;
using log4net;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using static Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;

namespace Cyverex.ServiceManager.Backup.Policies
{
    internal sealed class HardDeletedPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType azureAdType;
        private readonly IEdmEntityType adType;
        private readonly IRequestService requestService;
        /// <summary>
        /// Recycle-bin state keyed by partition (domain) id; a concurrent dictionary lets
        /// overlapping async calls read and add entries without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> recycleBinEnabled;

        public HardDeletedPolicy(ILog logger, ISchema schema, IRequestService requestService)
            : base(logger, PolicyType.PostProcess, BuiltinPolicyId.HardDeleted)
        {
            this.azureAdType = schema.GetEntityType("microsoft.graph.directoryObject");
            this.adType = schema.GetEntityType("microsoft.ad.directoryObject");
            this.recycleBinEnabled = new();
            this.requestService = requestService;
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // No work is done unless hardDeleted is selected or is part of the default selection.
            if (!IsPropertyRequested(request))
            {
                return;
            }

            var item = request.GetResponse().Item;

            // Outside delta queries an existing value is kept and only a missing one defaults to
            // false.
            if (!request.QueryOptions.IsDelta)
            {
                if (!item.IsNotNullValue("hardDeleted"))
                {
                    item.Set("hardDeleted", false);
                }

                return;
            }

            // Entity types that match neither directory-object type are left untouched.
            if (request.EntityType.IsEqualOrDerivedFrom(this.azureAdType))
            {
                this.ProcessAzureDeletion(item);
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(this.adType))
            {
                await this.ProcessAdDeletionAsync(item, request.Path.GetPartitionId());
            }
        }

        #region private methods
        private void ProcessAzureDeletion(Schema.Contracts.Models.GraphObject entity)
        {

            if (entity.IsDeltaHardDeleted())
            {
                entity.Set("hardDeleted", true);
            }
        }

        private async Task ProcessAdDeletionAsync(Schema.Contracts.Models.GraphObject entity, string domainId)
        {
            // Because of the short-circuit, the domain lookup only runs for recycled items; other
            // items keep whatever hardDeleted value they already had.
            if (!entity.Get<bool>("isRecycled", false) || !await this.IsAdRecycleBinEnabledAsync(domainId))
            {
                return;
            }

            entity.Set("hardDeleted", true);
        }

        private async Task<bool> IsAdRecycleBinEnabledAsync(string id)
        {
            if (!this.recycleBinEnabled.TryGetValue(id, out bool enabled))
            {
                // On a cache miss, only the recycleBinEnabled property of the domain under Domains
                // is read, with NoEvents as the execution flow.
                var domain = await this.requestService.TryGetAsync(
                    new[]
                    {
                        GraphPath.Domains,
                        id
                    },
                    new[]
                    {
                        "recycleBinEnabled"
                    },
                    flow: ExecutionFlow.NoEvents
                    );

                // A null result from TryGetAsync counts as disabled, and that false is cached like
                // any other value.
                enabled = domain?.Get<bool>("recycleBinEnabled") ?? false;

                // If two concurrent misses race, TryAdd keeps the first stored value, but each
                // call still returns its own lookup result.
                this.recycleBinEnabled.TryAdd(id, enabled);
            }

            return enabled;
        }

        private bool IsPropertyRequested(ReadRequest request)
            => request.Attributes.IsSelectedOrDefault("hardDeleted");
        #endregion
    }
}

/*
 * Adds a readable "objectName" to OAuth2 permission grant objects returned by get, create and the
 * "microsoft.graph.listGranted" action. The name is built from the grant's clientId, principalId
 * and resourceId. Each id is looked up in this order: stored last state as a user, then as a
 * group, then live through the request service as a user, then as a group. If none of these finds
 * a name, the raw id is used. Names are cached per id for 30 minutes, so repeated grants that
 * share a client or resource do not repeat the lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Policies
{
#pragma warning disable CA1812
    /// <summary>
    /// Implements the permission grant policy.
    /// </summary>
    sealed class PermissionGrantPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Resolved once in the constructor; only requests whose entity type equals or derives from
        /// it get a name on get or create.
        /// </summary>
        private readonly IEdmEntityType grantType;
        private readonly ICacheService cacheService;
        private readonly IRequestService requestService;
        private readonly ILastStateReader lastStateReader;
        /// <summary>
        /// Absolute expiry for cached names. The cache key holds only the identity id, not the
        /// tenant, so the same id seen in two tenants shares one entry.
        /// </summary>
        private readonly TimeSpan cacheTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Creates a new policy.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="schema">The schema.</param>
        /// <param name="requestService">The request service.</param>
        /// <param name="lastStateReader">The last state reader.</param>
        /// <param name="cacheService">The cache service.</param>
        public PermissionGrantPolicy(
            ILog logger,
            ISchema schema,
            IRequestService requestService,
            ILastStateReader lastStateReader,
            ICacheService cacheService)
            : base(
                  logger,
                  PolicyType.MethodCall,
                  BuiltinPolicyId.PermissionGrant)
        {
            grantType = schema.GetEntityType(@"microsoft.graph.oAuth2PermissionGrant");

            this.requestService = requestService;
            this.cacheService = cacheService;
            this.lastStateReader = lastStateReader;
        }

        /// <summary>
        /// Implements POST GET.
        /// </summary>
        /// <param name="request">The handled request.</param>
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // Runs for every entity type, before the grant type check below.
            HandleSelection(request);

            // Skips other entity types and responses without an item, so SetNameAsync only sees
            // grant objects.
            if (request.EntityType.IsEqualOrDerivedFrom(grantType) && request.GetResponse()?.Item != null)
            {
                await SetNameAsync(
                    request.GetResponse()!.Item!,
                    request.Path.GetTenantId());
            }
        }

        /// <summary>
        /// Implements POST Create.
        /// </summary>
        /// <param name="request">The handled request.</param>
        public override async Task PostCreateAsync(
            CreateRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(grantType) && request.GetResponse()?.Item != null)
            {
                await SetNameAsync(
                    request.GetResponse()!.Item!,
                    request.Path.GetTenantId());
            }
        }

        /// <summary>
        /// Implements POST Execute.
        /// </summary>
        /// <param name="request">The handled request.</param>
        public override async Task PostExecuteAsync(
            ActionRequest request)
        {
            // Every other action passes through unchanged.
            if (request.Action != "microsoft.graph.listGranted")
            {
                return;
            }

            // A result that is not an IEnumerable<GraphObject> counts as zero items here. A single
            // item is named directly; any other count goes to the loop.
            if (((request.GetResponse()?.Result as IEnumerable<GraphObject>) ?? Array.Empty<GraphObject>()).Count() == 1)
            {
                var object0 = (request.GetResponse()!.Result as IEnumerable<GraphObject>)!.First();

                await SetNameAsync(
                    object0,
                    request.Path.GetTenantId());
            }
            else
            {
                // Items are named one after another, each lookup awaited before the next starts.
                foreach (var object0 in (request.GetResponse()!.Result as IEnumerable<GraphObject>)!)
                {
                    await SetNameAsync(
                        object0,
                        request.Path.GetTenantId());
                }
            }
        }

        private async Task SetNameAsync(
            GraphObject entity,
            string tenantId)
        {
            // Guards against null entries inside a listGranted result.
            if (entity == null)
            {
                return;
            }

            var clientId = entity.Get<string>(
                "clientId",
                null);

            var principalId = entity.Get<string>(
                "principalId",
                null);

            var resourceId = entity.Get<string>(
                "resourceId",
                null);

            // If none of the three ids is present, objectName is left as it was rather than set to
            // three empty parts.
            if (clientId == null
                && principalId == null
                && resourceId == null)
            {
                return;
            }

            var clientName = await GetIdentityNameAsync(
                clientId,
                tenantId);

            var principalName = await GetIdentityNameAsync(
                principalId,
                tenantId);

            var resourceName = await GetIdentityNameAsync(
                resourceId,
                tenantId);

            // For example, with no principalId, a client resolving to "A" and a resource resolving
            // to "B", the result is "Client: A | Principal:  | Resource: B".
            entity.Set("objectName", string.Join(" | ", $"Client: {clientName}", $"Principal: {principalName}", $"Resource: {resourceName}"));
        }

        private void HandleSelection(ReadRequest request)
        {
            // Adds the three id attributes only when objectName is selected and the selection is
            // not empty. With an empty selection nothing is added.
            if (request.Attributes.IsSelectedOrDefault("objectName")
                && request.Attributes.Selected.Any())
            {
                request.Attributes.AddSelected("clientId");
                request.Attributes.AddSelected("principalId");
                request.Attributes.AddSelected("resourceId");
            }
        }

        private async Task<string> GetIdentityNameAsync(
            string? identityId,
            string tenantId)
        {
            // A missing id yields an empty name and never touches the cache.
            if (identityId == null)
            {
                return string.Empty;
            }

            // The key is "IdentityId_" plus the id, so a client and a resource with the same id
            // share one entry.
            return await cacheService.GetOrAddAbsoluteAsync<string>(
                $"IdentityId_{identityId}",
                async () =>
                {
                    // Stored state is tried before live requests, and users before groups. Each
                    // later step runs only while the name is still null or empty.
                    var name = await TryStoredUserAsync(identityId);

                    if (string.IsNullOrEmpty(name))
                    {
                        name = await TryStoredGroupAsync(identityId);
                    }

                    if (string.IsNullOrEmpty(name))
                    {
                        name = await TryLiveUserAsync(tenantId, identityId);
                    }

                    if (string.IsNullOrEmpty(name))
                    {
                        name = await TryLiveGroupAsync(tenantId, identityId);
                    }

                    // Only a null name falls back to the id. An empty string returned by the last
                    // live lookup is kept as it is.
                    return name ?? identityId;
                },
                cacheTimeout);
        }

        private async Task<string?> TryStoredUserAsync(
            string identityId)
        {
            // Looks up a stored user by its original id and reads only objectName. A null result
            // lets the chain move on.
            var identity = await lastStateReader.TryReadByOriginalIdAsync(
                "microsoft.graph.user",
                identityId,
                new[] { "objectName" });

            return identity?.GetObjectName();
        }

        private async Task<string?> TryStoredGroupAsync(
            string identityId)
        {
            // Same lookup as for users, applied to stored groups.
            var identity = await lastStateReader.TryReadByOriginalIdAsync(
                "microsoft.graph.group",
                identityId,
                new[] { "objectName" });

            return identity?.GetObjectName();
        }

        private async Task<string?> TryLiveUserAsync(
            string tenantId,
            string identityId)
        {
            // Live request to the tenant's users/{id} path, asking only for objectName. A failed
            // lookup gives null through TryGetAsync.
            var identity = await requestService.TryGetAsync(
                new[]
                {
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "users",
                    identityId,
                },
                new[] { "objectName" });

            return identity?.GetObjectName();
        }

        private async Task<string?> TryLiveGroupAsync(
            string tenantId,
            string identityId)
        {
            // Live request to the tenant's groups/{id} path, the last step before falling back to
            // the id.
            var identity = await requestService.TryGetAsync(
                new[]
                {
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "groups",
                    identityId,
                },
                new[] { "objectName" });

            return identity?.GetObjectName();
        }
    }
#pragma warning restore CA1812
}

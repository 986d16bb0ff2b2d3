/*
 * Adds a readable "objectName" to scoped role membership objects after they are read, created or
 * returned by an action, built from the administrative unit name, the role name and the
 * principal's display name. All three post hooks pass matching entities to SetNameAsync. Role
 * names are memoized in a dictionary that lives as long as this instance. Unit names go through
 * the shared cache service with a 20-minute absolute expiry, trying the last backed-up state
 * before a live Graph request.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Policies
{
    internal sealed class ScopedRolePolicy :
        Policy.Contracts.Policy
    {
        private readonly IEdmEntityType roleType;
        private readonly ICacheService cacheService;
        private readonly IRequestService requestService;
        private readonly ILastStateReader lastStateReader;

        /// <summary>
        /// Role display names keyed by roleId alone, with no expiry; entries stay for the lifetime
        /// of this policy instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> roles;
        /// <summary>
        /// Absolute lifetime passed to the cache service for unit and identity name entries.
        /// </summary>
        private readonly TimeSpan cacheTimeout = TimeSpan.FromMinutes(20);

        public ScopedRolePolicy(
            ILog logger, ISchema schema, IRequestService requestService,
            ILastStateReader lastStateReader, ICacheService cacheService
        ) :
            base(logger, PolicyType.OnOrchestration, BuiltinPolicyId.ScopedRole)
        {
            // Resolved once; the hooks use IsEqualOrDerivedFrom, so subtypes of this entity type
            // are named too.
            roleType = schema.GetEntityType("microsoft.graph.scopedRoleMembership");
            roles = new();
            this.requestService = requestService;
            this.cacheService = cacheService;
            this.lastStateReader = lastStateReader;
        }
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(roleType))
            {
                await SetNameAsync(request.GetResponse().Item, request.Path.GetTenantId());
            }
        }


        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(roleType))
            {
                await SetNameAsync(request.CreatedEntity, request.Path.GetTenantId());
            }
        }
        public override async Task PostExecuteAsync(ActionRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(this.roleType))
            {
                // If Result is null or not a sequence of GraphObject, the "as" cast yields null
                // and the loop runs over an empty sequence; items are named one after another,
                // each awaiting its lookups.
                foreach (var item in request.GetResponse().Result as IEnumerable<GraphObject> ?? Enumerable.Empty<GraphObject>())
                {
                    await SetNameAsync(item, request.Path.GetTenantId());
                }
            }
        }
        /// <summary>
        /// Leaves the entity unchanged when it is null or lacks roleId or roleMemberInfo. For
        /// example, unit "Sales", role "Helpdesk Administrator" and principal "Support Desk" give
        /// "AU: Sales | Role: Helpdesk Administrator | Principal: Support Desk".
        /// </summary>
        private async Task SetNameAsync(GraphObject entity, string tenantId)
        {
            if (entity == null)
            {
                return;
            }

            var roleId = entity.Get<string>("roleId");
            var auId = entity.Get<string>("administrativeUnitId");
            var memberInfo = entity.Get("roleMemberInfo") as GraphObject;

            if (roleId == null || memberInfo == null)
            {
                return;
            }
            var roleName = await GetRoleNameAsync(roleId, tenantId);
            // Taken straight from the embedded member info with no lookup; a null display name
            // renders as an empty "Principal: " segment.
            var identityName = memberInfo.Get<string>("displayName");
            // A null administrativeUnitId yields an empty string, giving "AU: " with nothing after
            // it.
            var unitName = await GetUnitNameAsync(auId, tenantId);


            entity.Set("objectName", string.Join(" | ", $"AU: {unitName}", $"Role: {roleName}", $"Principal: {identityName}"));
        }
        private void HandleSelection(ReadRequest request)
        {
            // Adds the three attributes SetNameAsync reads, but only when objectName passes the
            // check and an explicit selection exists.
            if (request.Attributes.IsSelectedOrDefault("objectName") && request.Attributes.Selected.Any())
            {
                request.Attributes.AddSelected("roleId");
                request.Attributes.AddSelected("administrativeUnitId");
                request.Attributes.AddSelected("roleMemberInfo");
            }
        }
        private async Task<string> GetRoleNameAsync(string roleId, string tenantId)
        {
            if (roleId == null)
            {
                return string.Empty;
            }

            // On a miss, name stays null, so the lookup below runs; a stored empty string also
            // triggers a new lookup.
            this.roles.TryGetValue(roleId, out string name);
            if (string.IsNullOrEmpty(name))
            {
                var role = await this.requestService.TryGetAsync(new[] { GraphPath.MsGraphTenants, tenantId, "directoryRoles", roleId });
                // Falls back to the raw roleId when the role is not found or has no displayName.
                name = role?.Get<string>("displayName") ?? roleId;
            }

            // If another call stored a name first, GetOrAdd returns that stored value and the one
            // just fetched is discarded, so concurrent callers get the same name.
            return this.roles.GetOrAdd(roleId, name);
        }
        private async Task<string> GetUnitNameAsync(string unitId, string tenantId)
        {
            if (unitId == null)
            {
                return string.Empty;
            }

            // The factory runs only on a cache miss. The cache key holds the unit id but not the
            // tenant.
            return await cacheService.GetOrAddAbsoluteAsync($"UnitId_{unitId}", async () =>
            {
                string unitName = await TryStoredUnitAsync(unitId);

                if (string.IsNullOrEmpty(unitName))
                {
                    unitName = await TryLiveUnitAsync(tenantId, unitId);
                }

                // Only null falls back to the id, so an empty string returned by the live lookup
                // is cached and returned as is.
                return unitName ?? unitId;

            }, this.cacheTimeout);
        }
        /// <summary>
        /// Tries the stored user, then the stored group, then the live user, then the live group,
        /// and stops at the first non-empty name; if the last lookup returns null, the identity id
        /// itself is cached.
        /// </summary>
        private async Task<string> GetIdentityNameAsync(string identityId, string tenantId)
        {
            if (identityId == null)
            {
                return string.Empty;
            }

            return await cacheService.GetOrAddAbsoluteAsync($"IdentityId_{identityId}", async () =>
            {
                string identityName = await TryStoredUserAsync(identityId);

                if (string.IsNullOrEmpty(identityName))
                {
                    identityName = await TryStoredGroupAsync(identityId);
                }

                if (string.IsNullOrEmpty(identityName))
                {
                    identityName = await TryLiveUserAsync(tenantId, identityId);
                }

                if (string.IsNullOrEmpty(identityName))
                {
                    identityName = await TryLiveGroupAsync(tenantId, identityId);
                }

                return identityName ?? identityId;

            }, this.cacheTimeout);
        }

        /// <summary>
        /// Reads the administrative unit from the last backed-up state by its original id,
        /// requesting only objectName; returns null when nothing is stored.
        /// </summary>
        private async Task<string> TryStoredUnitAsync(string unitId)
        {
            var unitAtBackup = await this.lastStateReader.TryReadByOriginalIdAsync(
                "microsoft.graph.administrativeUnit", unitId, props: new[] { "objectName" });
            return unitAtBackup?.GetObjectName();
        }
        /// <summary>
        /// Live request under the tenant's administrativeUnits path, asking only for objectName;
        /// returns null when TryGetAsync finds nothing.
        /// </summary>
        private async Task<string> TryLiveUnitAsync(string tenantId, string unitId)
        {
            var unit = await this.requestService.TryGetAsync(
                new[] { GraphPath.MsGraphTenants, tenantId, "administrativeUnits", unitId }, attributes: new[] { "objectName" });
            return unit?.GetObjectName();
        }
        /// <summary>
        /// Same stored-state lookup as for units, against the user type.
        /// </summary>
        private async Task<string> TryStoredUserAsync(string identityId)
        {
            var userAtBackup = await this.lastStateReader.TryReadByOriginalIdAsync(
                "microsoft.graph.user", identityId, props: new[] { "objectName" });
            return userAtBackup?.GetObjectName();
        }
        /// <summary>
        /// Stored-state lookup against the group type.
        /// </summary>
        private async Task<string> TryStoredGroupAsync(string identityId)
        {
            var groupAtBackup = await this.lastStateReader.TryReadByOriginalIdAsync(
                "microsoft.graph.group", identityId, props: new[] { "objectName" });
            return groupAtBackup?.GetObjectName();
        }
        /// <summary>
        /// Live lookup under the tenant's users path.
        /// </summary>
        private async Task<string> TryLiveUserAsync(string tenantId, string identityId)
        {
            var user = await this.requestService.TryGetAsync(
                new[] { GraphPath.MsGraphTenants, tenantId, "users", identityId }, attributes: new[] { "objectName" });
            return user?.GetObjectName();
        }
        /// <summary>
        /// Live lookup under the tenant's groups path.
        /// </summary>
        private async Task<string> TryLiveGroupAsync(string tenantId, string identityId)
        {
            var group = await this.requestService.TryGetAsync(
                new[] { GraphPath.MsGraphTenants, tenantId, "groups", identityId }, attributes: new[] { "objectName" });
            return group?.GetObjectName();
        }
    }
}

/*
 * Resolves directory identities (users, groups, service principals, directory roles and
 * administrative units) for audit use. Each lookup first queries stored last states through
 * lastStateReader. When nothing is found, it falls back to a live Graph request through
 * requestService, whose raw result entityAdapter turns into a GraphObject. Principal and role
 * results are kept in the shared cache service under keys built from a prefix, tenant and id. The
 * search-based live lookups catch exceptions and return null, so callers get a missing identity
 * instead of an error.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Audit
{
    public class AuditIdentityLookup : IAuditIdentityLookup
    {
        /// <summary>
        /// SetCachedEntry passes this to SetAbsolute, so every principal and role entry written
        /// here carries the same 30-minute timeout.
        /// </summary>
        private readonly TimeSpan cacheTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Combined with tenant and id into keys such as "Roles_{tenantId}_{id}", which keeps role
        /// entries apart from principal entries in the shared cache.
        /// </summary>
        private const string roleCacheKey = "Roles";
        private const string principalCacheKey = "Principals";
        private readonly ICacheService cacheService;
        private readonly ILastStateReader lastStateReader;
        private readonly IEntityAdapter entityAdapter;
        protected readonly IRequestService requestService;
        private readonly ILog logger;

        public AuditIdentityLookup(
            ILastStateReader lastStateReader,
            ICacheService cacheService,
            ILog logger,
            IRequestService requestService,
            IEntityAdapter entityAdapter)
        {
            this.lastStateReader = lastStateReader;
            this.requestService = requestService;
            this.logger = logger;
            this.entityAdapter = entityAdapter;
            this.cacheService = cacheService;
        }

        /// <summary>
        /// Straight pass-through to the stored-state reader; props names the properties to read,
        /// and an empty array is passed on unchanged.
        /// </summary>
        public Task<IEnumerable<GraphObject>?> ReadLastStatesAsync(string? objectType, string? filter, params string[] props)
        {
            return lastStateReader.FindAsync(objectType, filter, props);
        }

        // microsoft.graph.user
        public Task<IEnumerable<GraphObject>?> ReadUserLastStatesAsync(string? filter, params string[] props)
        {
            return ReadLastStatesAsync("microsoft.graph.user", filter, props);
        }

        // microsoft.graph.administrativeUnit
        public Task<GraphObject?> ReadAdminUnitLastStateAsync(string id, params string[] props)
        {
            return ReadLastStateByIdAsync("microsoft.graph.administrativeUnit", id, props);
        }

        public async Task<GraphObject?> ReadLastStateAsync(string? objectType, string filter)
        {
            return await lastStateReader.FindFirstAsync(objectType, filter);
        }

        public Task<GraphObject?> ReadLastStateByIdAsync(string objectType, string id, params string[] props)
        {
            return lastStateReader.TryReadByOriginalIdAsync(objectType, id, props);
        }

        /// <summary>
        /// Narrows the search to one managed system only when systemId parses as a Guid; an empty
        /// or non-Guid systemId leaves the filter unchanged. The caller's filter is wrapped in
        /// parentheses so an "or" inside it binds before the added "and": "a eq 1 or b eq 2"
        /// becomes "(a eq 1 or b eq 2) and managedSystemId eq '...'", with the Guid written as 32
        /// hex digits without hyphens.
        /// </summary>
        public async Task<GraphObject?> ReadLastStateAsync(string? objectType, string filter, string systemId)
        {
            if (!string.IsNullOrEmpty(systemId) && Guid.TryParse(systemId, out Guid msId))
            {
                filter = $"({filter}) and managedSystemId eq '{msId:N}'";
            }

            return await lastStateReader.FindFirstAsync(objectType, filter);
        }

        #region identities

        /// <summary>
        /// The UPN is escaped before it goes into the filter. The live search runs against the
        /// tenant named by systemId only when no stored state matches.
        /// </summary>
        public async Task<GraphObject?> ReadUserByUpnAsync(string upn, string systemId)
        {
            string upnFilter = $"userPrincipalName eq '{UriHelper.EscapeValue(upn)}'";

            var identity = await ReadLastStateAsync("microsoft.graph.user", upnFilter, systemId);
            if (identity == null)
            {
                identity = await ReadLiveUserAsync(systemId, upnFilter);
            }

            return identity;
        }

        // id or appid
        public async Task<GraphObject?> GetPrincipalAsync(string tenantId, params string[] ids)
        {
            // Ids rejected by IsEmpty are dropped; if none remain, the method returns null without
            // touching the cache or either store.
            var spids = ids.Where(a => !a.IsEmpty ());
            if (!spids.Any())
            {
                return null;
            }

            // One key per id, so a later call with any one of these ids finds the entity cached by
            // this call.
            string[] keys = spids.Select(id => $"{principalCacheKey}_{tenantId}_{id}").ToArray();

            // Keys are tried in the order the ids were given, and the first cached hit is returned
            // without any store query.
            foreach (var key in keys)
            {
                var cachedEntity = GetCachedEntry(key);
                if (cachedEntity != null)
                {
                    return cachedEntity;
                }
            }

            // Each id may be either an appId or an original id, so every id adds both comparisons
            // to one combined "or" filter. tenantId is passed as the system id, which scopes the
            // search only when it is a Guid.
            string filter = Filter.Or(spids.Select(a => $"appId eq '{UriHelper.EscapeValue(a)}' or originalId eq '{UriHelper.EscapeValue(a)}'"));
            var entity = await ReadLastStateAsync("microsoft.graph.servicePrincipal", filter, tenantId);

            if (entity != null)
            {
                // The stored result's id is replaced by its original id before it is cached and
                // returned.
                entity.SetId(entity.GetOriginalId());
            }
            else
            {
                // The live filter compares against id rather than originalId.
                filter = Filter.Or(spids.Select(a => $"appId eq '{UriHelper.EscapeValue(a)}' or id eq '{UriHelper.EscapeValue(a)}'"));
                entity = await ReadLivePrincipalAsync(tenantId, filter);
            }

            if (entity != null)
            {
                // The same entity is stored under every requested key, not only the one that
                // matched.
                foreach (var key in keys)
                {
                    SetCachedEntry(key, entity);
                }
            }

            return entity;
        }

        // Live
        public async Task<GraphObject?> ReadLiveRoleAsync(string tenantId, string id, params string[] props)
        {
            // The id is used twice: first as a role template id in the search, then as the role's
            // own id in the direct read.
            string key = $"{roleCacheKey}_{tenantId}_{id}";
            var entry = GetCachedEntry(key);
            if (entry != null)
            {
                return entry;
            }

            try
            {
                string filter = $"roleTemplateId eq '{UriHelper.EscapeValue(id)}'";
                // Searches directoryRoles by roleTemplateId; only if that finds nothing does the
                // next step read directoryRoles/{id} directly.
                var role = await this.requestService.SearchFirstAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "directoryRoles"), props, new[] { new FilterOption(filter) });

                if (role == null)
                {
                    role = await this.requestService.TryGetAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "directoryRoles", id), props);
                }

                if (role != null)
                {
                    // Only found roles are cached, so an unknown id queries the service again on
                    // every call.
                    entry = entityAdapter.AdaptEntity(role, false);
                    SetCachedEntry(key, entry);
                }
            }
            catch 
            {
            }

            // If an exception is raised before a role is adapted, entry is still null here and
            // nothing has been cached.
            return entry;
        }

        // microsoft.graph.user
        public async Task<GraphObject?> ReadLiveUserAsync(string? systemId, string filter)
        {
            try
            {
                // Searches the users of the tenant named by systemId, with no property selection;
                // any exception during the request or adaptation yields null.
                var user = await this.requestService.SearchFirstAsync(GraphPath.Build(GraphPath.MsGraphTenants, systemId!, "users"), null, new[] { new FilterOption(filter) });
                return entityAdapter.AdaptEntity(user, false);
            }
            catch
            {
                return null;
            }
        }

        // microsoft.graph.servicePrincipal
        public async Task<GraphObject?> ReadLivePrincipalAsync(string? systemId, string filter)
        {
            try
            {
                // Same pattern as the user search, against servicePrincipals.
                var user = await this.requestService.SearchFirstAsync(GraphPath.Build(GraphPath.MsGraphTenants, systemId!, "servicePrincipals"), null, new[] { new FilterOption(filter) });
                return entityAdapter.AdaptEntity(user, false);
            }
            catch
            {
                return null;
            }
        }

        // microsoft.graph.group
        public async Task<GraphObject?> ReadLiveGroupAsync(string? systemId, string filter)
        {
            try
            {
                // Same pattern as the user search, against groups.
                var group = await this.requestService.SearchFirstAsync(GraphPath.Build(GraphPath.MsGraphTenants, systemId!, "groups"), null, new[] { new FilterOption(filter) });
                return entityAdapter.AdaptEntity(group, false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the stored state by original id first, then does a direct read of users/{id}.
        /// Unlike the search-based methods, this method adds no exception handling of its own.
        /// </summary>
        public async Task<GraphObject?> ReadUserByIdAsync(Guid id, string systemId)
        {
            var user = await lastStateReader.TryReadByOriginalIdAsync("microsoft.graph.user", id.ToString());
            if (user == null)
            {
                    user = entityAdapter.AdaptEntity(await requestService.TryGetAsync(
                    GraphPath.Build(GraphPath.MsGraphTenants, systemId!, "users", id.ToString()), null), false);
            }

            return user;
        }

        public async Task<GraphObject?> ReadGroupByIdAsync(Guid id, string systemId)
        {
            // Same two-step lookup as ReadUserByIdAsync, against stored groups and then
            // groups/{id}.
            var group = await lastStateReader.TryReadByOriginalIdAsync("microsoft.graph.group", id.ToString());
            if (group == null)
            {
                group = entityAdapter.AdaptEntity(await requestService.TryGetAsync(
                    GraphPath.Build(GraphPath.MsGraphTenants, systemId!, "groups", id.ToString()), null), false);
            }

            return group;
        }

        #endregion

        /// <summary>
        /// Callers treat a null result as a cache miss.
        /// </summary>
        protected GraphObject? GetCachedEntry(string key)
        {
            return this.cacheService.Get<GraphObject?>(key);
        }

        protected void SetCachedEntry(string key, GraphObject entity)
        {
            // A null entity is skipped, so this method never writes a null value into the cache.
            if (entity != null)
            {
                this.cacheService.SetAbsolute(key, entity, cacheTimeout);
            }
        }
    }
}

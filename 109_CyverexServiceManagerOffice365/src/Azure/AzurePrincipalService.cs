/*
 * Resolves an id in a tenant into an azurePrincipal descriptor. The id may name a user, a group or
 * a service principal. A caller may give the type, or leave it null so each type is tried in turn.
 * Each lookup for a given type goes through the cache service for one hour. A cache miss searches
 * the last stored state first, then the live Graph entity set, then the tenant's recycle bin.
 * ConvertPrincipal always builds a descriptor when the id is non-empty, and fills name, link type
 * and path only when an object was found.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Azure
{
    internal sealed class AzurePrincipalService : IAzurePrincipalService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly ICacheService cacheService;
        private readonly ILastStateReader lastStateReader;
        /// <summary>
        /// The order of this array sets the precedence of the untyped search: if the same id exists
        /// as a user and as a group, the user wins.
        /// </summary>
        private static readonly string[] types = new string[]
            {
                AzurePrincipalType.User,
                AzurePrincipalType.Group,
                AzurePrincipalType.ServicePrincipal
            };

        public AzurePrincipalService(
            ILog logger,
            IRequestService requestService,
            ILastStateReader lastStateReader,
            ICacheService cacheService)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.lastStateReader = lastStateReader;
            this.cacheService = cacheService;
        }

        /// <summary>
        /// Null or empty ids give null. A given type always yields a descriptor carrying that type,
        /// even when nothing was found.
        /// </summary>
        public async Task<azurePrincipal> LookupAsync(string tenantId, string id, string type)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // Only null starts the search over all types. An empty or unknown type string matches
            // no branch in LookupByTypeAsync and gives a descriptor without name or path.
            if (type == null)
            {
                return await this.LookupAsync(tenantId, id);
            }

            var found = await this.LookupByTypeAsync(tenantId, id, type);

            return this.ConvertPrincipal(found, id, type);
        }

        public async Task<azurePrincipal> LookupAsync(string tenantId, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // Stops at the first type whose lookup returns an object, so later types are not
            // queried for that id.
            foreach (var t in types)
            {
                var found = await this.LookupByTypeAsync(tenantId, id, t);
                if (found != null)
                {
                    return this.ConvertPrincipal(found, id, t);
                }
            }

            // No type matched, so the descriptor carries the id and the type "Unknown" but no
            // name, link type or path.
            return this.ConvertPrincipal(null, id, "Unknown");
        }

        private async Task<GraphObject> LookupByTypeAsync(string tenantId, string id, string type)
        {
            // The key holds tenant, type and id, so each type is cached separately for an id.
            var key = string.Join("_", "AzP", tenantId, type, id);
            // One hour of expiry, passed to GetOrAddAbsoluteAsync with the key.
            var exp = TimeSpan.FromHours(1);

            return await this.cacheService.GetOrAddAbsoluteAsync(key, async () =>
            {
                GraphObject found = null;

                // A type outside the three known ones yields null, which is then cached under its
                // key.
                if (type == AzurePrincipalType.User)
                {
                    found = await this.LookupUserAsync(tenantId, id);
                }
                else if (type == AzurePrincipalType.Group)
                {
                    found = await this.LookupGroupAsync(tenantId, id);
                }
                else if (type == AzurePrincipalType.ServicePrincipal)
                {
                    found = await this.LookupServicePrincipalAsync(tenantId, id);
                }

                return found;
            }, exp);
        }

        /// <summary>
        /// The id argument wins over the found object's original id, which is used only when id is
        /// null.
        /// </summary>
        private azurePrincipal ConvertPrincipal(GraphObject found, string id, string type)
        {
            var azp = new azurePrincipal()
            {
                id = id ?? found?.GetOriginalId(),
                principalType = type
            };

            if (found != null)
            {
                azp.objectName = found.GetObjectName();
                azp.linkType = found.GetObjectType();
                azp.objectPath = found.GetObjectPath();
            }

            return azp;
        }

        private Task<GraphObject> LookupUserAsync(string tenantId, string id)
        {
            return this.LookupAsync(tenantId, id, "microsoft.graph.user", "users");
        }

        private Task<GraphObject> LookupGroupAsync(string tenantId, string id)
        {
            return this.LookupAsync(tenantId, id, "microsoft.graph.group", "groups");
        }

        private Task<GraphObject> LookupServicePrincipalAsync(string tenantId, string id)
        {
            return this.LookupAsync(tenantId, id, "microsoft.graph.servicePrincipal", "servicePrincipals");
        }

        /// <summary>
        /// type is the Graph type name used against stored state, and liveEntitySet is the path
        /// segment for the live and recycle-bin requests. For a user "abc" in tenant "t", the live
        /// request asks for MsGraphTenants/t/users/abc, and the fallback asks for
        /// MsGraphTenants/t/recycleBin/users/abc.
        /// </summary>
        private async Task<GraphObject> LookupAsync(string tenantId, string id, string type, string liveEntitySet)
        {
            var found = await this.lastStateReader.TryReadByOriginalIdAsync(type, id);
            if (found == null)
            {
                found = await this.requestService.TryGetAsync(
                    new[] { GraphPath.MsGraphTenants, tenantId, liveEntitySet, id });
            }

            if (found == null)
            {
                found = await this.requestService.TryGetAsync(
                    new[] { GraphPath.MsGraphTenants, tenantId, "recycleBin", liveEntitySet, id });
            }

            return found;
        }
    }
}

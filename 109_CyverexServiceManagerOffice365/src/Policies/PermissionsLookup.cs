/*
 * Resolves permission scopes and app roles of a tenant's service principals from Microsoft Graph,
 * keeping a per-tenant catalogue of applications in the cache service for four hours. Both public
 * lookups go through GetTenantAppAsync. On a cache miss it loads the tenant's whole service
 * principal list via SearchTenantAppsAsync. It then refetches one principal through
 * UpdateTenantAppAsync when the resource is absent or the requested scope or role is not found in
 * it. A refetched application is written into the tenant object's concurrent dictionary. Graph
 * objects are mapped into the nested Application model, which indexes roles by id and scopes both
 * by id and by value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;

namespace Cyverex.ServiceManager.Office365.Policies;

/// <summary>
/// Holds no state beyond the three injected services; per-tenant data lives in the
/// TenantApplications objects stored through the cache service.
/// </summary>
public sealed class PermissionsLookup(ILog logger, IRequestService requestService,
        ICacheService cacheService) : IPermissionsLookup
{
    private readonly ICacheService cacheService = cacheService;
    private readonly IRequestService requestService = requestService;
    private readonly ILog logger = logger;

    /// <summary>
    /// Returns null when the tenant catalogue could not be loaded, when the principal cannot be
    /// fetched, or when the scope matches neither a value nor an id even after one refetch.
    /// </summary>
    public async Task<ApplicationPermissionScope> GetPermissionScopeAsync(string tenantId, Guid resourceId, string scope)
    {
        var tApp = await GetTenantAppAsync(tenantId, resourceId, existing =>
        {
            // Returning true forces a refetch of this single service principal, e.g. a scope added
            // to the app after the tenant was cached is picked up without waiting for the
            // four-hour expiry.
            return existing?.GetScope(scope) == null;
        }).ConfigureAwait(false);

        return tApp?.GetScope(scope);
    }

    public async Task<ApplicationRole> GetAppRoleAsync(string tenantId, Guid resourceId, Guid roleId)
    {
        var tApp = await GetTenantAppAsync(tenantId, resourceId, existing =>
        {
            // GetRole returns null for Guid.Empty, so an empty role id always forces a refetch and
            // then still yields null.
            return existing?.GetRole(roleId) == null;
        }).ConfigureAwait(false);

        return tApp?.GetRole(roleId);
    }

    /// <summary>
    /// updateCondition is only consulted for an application already in the catalogue; a true result
    /// forces a fresh fetch, and a null condition means known applications are never refetched.
    /// </summary>
    private async Task<Application> GetTenantAppAsync(string tenantId, Guid resourceId,
        Func<Application, bool> updateCondition)
    {
        var tenant = await TryGetTenantAppsAsync(tenantId).ConfigureAwait(false);
        if (tenant == null)
        {
            return null;
        }

        // A resource missing from the catalogue is fetched directly; if Graph returns nothing, app
        // becomes null and is returned as such.
        if (!tenant.Apps.TryGetValue(resourceId, out var app) ||
            (updateCondition != null && updateCondition(app)))
        {
            app = await UpdateTenantAppAsync(tenant, resourceId).ConfigureAwait(false);
        }

        return app;
    }

    private async Task<TenantApplications> TryGetTenantAppsAsync(string tenantId)
    {
        // Normalising a GUID tenant id to Guid.ToString's lowercase hyphenated form lets, e.g., an
        // upper-case or brace-wrapped id share one cache key; other ids are used as given.
        if (Guid.TryParse(tenantId, out var tId))
        {
            tenantId = tId.ToString();
        }

        var tAppcacheKey = $"tenantapps_{tenantId}";
        try
        {
            // The factory runs only on a cache miss and loads every service principal of the
            // tenant; the result is kept for an absolute four hours.
            return await cacheService.GetOrAddAbsoluteAsync(tAppcacheKey,
                async () => await SearchTenantAppsAsync(tenantId).ConfigureAwait(false),
                TimeSpan.FromHours(4)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown by the Graph search inside the factory, is logged
            // and turned into a null result, which GetTenantAppAsync returns as no application.
            logger.Error($"Failed to load tenant apps {tenantId}", ex);
        }

        return default;
    }

    private async Task<Application> UpdateTenantAppAsync(TenantApplications tenant, Guid resourceId)
    {
        // Addresses the service principal by its object id under the tenant, the same id the
        // catalogue is keyed by.
        var path = GraphPath.Build(GraphPath.MsGraphTenants, tenant.Id,
            "servicePrincipals", resourceId.ToString());

        // Selects just the four properties that ConvertApp reads.
        var item = await requestService.TryGetAsync(path, new string[] {
            "id",
            "appId",
            "publishedPermissionScopes",
            "appRoles",
        }).ConfigureAwait(false);

        if (item != null)
        {
            var result = ConvertApp(item);
            // Keyed by the Id parsed from the response, so a later lookup by the same resource id
            // finds it when the returned id equals the requested one.
            tenant.Apps.AddOrUpdate(result.Id, result, (_, _) => result);
            return result;
        }

        return default;
    }

    private async Task<TenantApplications> SearchTenantAppsAsync(string tenantId)
    {
        var path = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "servicePrincipals");

        var items = await requestService.SearchAllAsync(path, new string[] {
            "id",
            "appId",
            "publishedPermissionScopes",
            "appRoles",
        }).ConfigureAwait(false);

        // Apps is keyed by service principal object id, which is what GetTenantAppAsync looks
        // resourceId up by.
        return new TenantApplications
        {
            Id = tenantId,
            Apps = items.Select(ConvertApp).SafeToConcurrentDictionary(c => c.Id)
        };
    }

    /// <summary>
    /// A missing id maps to Guid.Empty and a missing isEnabled to false.
    /// </summary>
    private ApplicationRole ConvertAppRole(Schema.Contracts.Models.GraphObject nativeRole)
    {
        return new ApplicationRole
        {
            Id = nativeRole.Get<Guid>("id", Guid.Empty),
            Description = nativeRole.Get<string>("description"),
            DisplayName = nativeRole.Get<string>("displayName"),
            AllowedMemberTypes = nativeRole.Get<IEnumerable<string>>("allowedMemberTypes"),
            Origin = nativeRole.Get<string>("origin"),
            Value = nativeRole.Get<string>("value"),
            Enabled = nativeRole.Get<bool>("isEnabled", false),
        };
    }

    /// <summary>
    /// A missing id maps to Guid.Empty and a missing isEnabled to false; Value feeds the
    /// ScopesByValue index.
    /// </summary>
    private ApplicationPermissionScope ConvertScope(Schema.Contracts.Models.GraphObject nativeScope)
    {
        return new ApplicationPermissionScope
        {
            Id = nativeScope.Get<Guid>("id", Guid.Empty),
            AdminConsentDescription = nativeScope.Get<string>("adminConsentDescription"),
            AdminConsentDisplayName = nativeScope.Get<string>("adminConsentDisplayName"),
            UserConsentDescription = nativeScope.Get<string>("userConsentDescription"),
            UserConsentDisplayName = nativeScope.Get<string>("userConsentDisplayName"),
            Enabled = nativeScope.Get<bool>("isEnabled", false),
            Value = nativeScope.Get<string>("value"),
            Type = nativeScope.Get<string>("type"),
        };
    }

    /// <summary>
    /// Id falls back to Guid.Empty when the principal has no usable id.
    /// </summary>
    private Application ConvertApp(Schema.Contracts.Models.GraphObject nativePrincipal)
    {
        var app = new Application
        {
            Id = nativePrincipal.GetIdAsGuid().GetValueOrDefault(),
            AppId = nativePrincipal.Get<string>("appId"),
        };

        var nativeRoles = nativePrincipal.GetAsGraphCollection("appRoles");
        // Roles stays null when appRoles is absent or empty, and GetRole then returns null.
        if (nativeRoles != null && nativeRoles.Any())
        {
            app.Roles = nativeRoles.Select(ConvertAppRole).SafeToDictionary(c => c.Id);
        }

        var nativeScopes = nativePrincipal.GetAsGraphCollection("publishedPermissionScopes");
        if (nativeScopes != null && nativeScopes.Any())
        {
            var scopes = nativeScopes.Select(ConvertScope).ToArray();
            app.Scopes = scopes.SafeToDictionary(c => c.Id);
            // Scopes are indexed twice so GetScope can match either the scope's value string or
            // its id.
            app.ScopesByValue = scopes.SafeToDictionary(c => c.Value);
        }

        return app;
    }

    /// <summary>
    /// Cached per-tenant catalogue; Apps is a ConcurrentDictionary so UpdateTenantAppAsync can add
    /// entries while other lookups read the same instance.
    /// </summary>
    internal class TenantApplications
    {
        public string Id { get; set; }
        public ConcurrentDictionary<Guid, Application> Apps { get; set; }
    }

    internal class Application
    {
        public Guid Id { get; set; }
        public string AppId { get; set; }
        public Dictionary<Guid, ApplicationRole> Roles { get; set; }
        public Dictionary<Guid, ApplicationPermissionScope> Scopes { get; set; }
        public Dictionary<string, ApplicationPermissionScope> ScopesByValue { get; set; }

        /// <summary>
        /// Guid.Empty or a principal without roles yields null.
        /// </summary>
        public ApplicationRole GetRole(Guid roleId)
        {
            if (roleId != Guid.Empty && Roles != null)
            {
                _ = Roles.TryGetValue(roleId, out var role);
                return role;
            }

            return null;
        }

        /// <summary>
        /// Value lookup comes first, e.g. "User.Read" matches by value, while a GUID string not
        /// found as a value is parsed and looked up by id. When ScopesByValue is null the id map is
        /// never consulted and null is returned.
        /// </summary>
        public ApplicationPermissionScope GetScope(string scope)
        {
            if (scope != null && ScopesByValue != null)
            {
                if (!ScopesByValue.TryGetValue(scope, out var result))
                {
                    // A scope string that is neither a known value nor a GUID falls through with
                    // result left null.
                    if (Guid.TryParse(scope, out var scopeId) && Scopes != null)
                    {
                        _ = Scopes.TryGetValue(scopeId, out result);
                        return result;
                    }
                }

                return result;
            }

            return null;
        }
    }
}

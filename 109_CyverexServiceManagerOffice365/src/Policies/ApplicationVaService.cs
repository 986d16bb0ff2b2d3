/*
 * Converts Graph application objects between their native form and a "va_" form of virtual
 * attributes, in both directions, against one tenant. On read, PopulateVirtualAttributesAsync and
 * its bulk variant resolve the ids in requiredResourceAccess and in the api block into resolved
 * entries and soft links. They rely on service-principal and application lookups that are pre-read
 * in batches and kept in the cache service for thirty minutes. On write,
 * PrepareNativeFromVirtualAttributesAsync reads the live application and merges the va_ values
 * back into native attributes. Before that, it sends a live update that disables app roles and
 * permission scopes that the target no longer contains.
 */
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.Office365.Policies;

/// <summary>
/// Holds no per-call state: each method works on the GraphObject passed in, and cache entries are
/// shared across calls, keyed by property or link kind, appId and tenantId.
/// </summary>
public class ApplicationVaService : IApplicationVaService
{
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IBulkReader bulkReader;
    private readonly ICacheService cacheService;
    private readonly IGraphComparator graphComparator;
    /// <summary>
    /// Absolute lifetime used for every cache entry this class writes or reads through, whether it
    /// is set by the batch readers or by the single-lookup fallbacks.
    /// </summary>
    private readonly TimeSpan cacheTimeout = TimeSpan.FromMinutes(30);

    // Resource Access types
    private const string ApplicationType = "Application";
    /// <summary>
    /// Both values are written into the type of va_requiredResourceAccess entries, and
    /// ConvertToRawResourceAccess maps them back; any value other than ApplicationType becomes
    /// ScopeType there.
    /// </summary>
    private const string DelegatedType = "Delegated";

    // Access item types
    private const string ScopeType = "Scope";
    /// <summary>
    /// Native resourceAccess type values that SetRequiredResourceAccessAsync groups by; entries of
    /// any other type are skipped.
    /// </summary>
    private const string RoleType = "Role";
    /// <summary>
    /// Value of a published permission scope's own "type" that marks it as needing admin consent.
    /// </summary>
    private const string AdminPermScopeType = "Admin";

    public ApplicationVaService(ILog logger, IRequestService requestService, IBulkReader bulkReader, ICacheService cacheService, IGraphComparator graphComparator)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.bulkReader = bulkReader;
        this.cacheService = cacheService;
        this.graphComparator = graphComparator;
    }

    /// <summary>
    /// The required-resource-access step runs first and the api step second; the two work on
    /// separate attributes of the entity.
    /// </summary>
    public async Task PopulateVirtualAttributesAsync(GraphObject entity, string tenantId)
    {
        await PopulateRequiredResourceAccessAsync(entity, tenantId);
        await PopulateVaApiAttributesAsync(entity, tenantId);
    }

    /// <summary>
    /// Turns the va_ attributes on the entity back into native ones, in place, before the entity is
    /// written. It only touches attributes that the caller set.
    /// </summary>
    public async Task PrepareNativeFromVirtualAttributesAsync(GraphObject entity, string applicationId, string tenantId)
    {
        // These are the only attributes that trigger a live read; appRoles is native but is
        // included because removed roles must be disabled on the live app.
        string[] nativeToVaPropertyNames = [ "va_oauth2PermissionScopes", "appRoles", "va_requiredResourceAccess", "va_knownClientApplications", "va_preAuthorizedApplications" ];

        if (entity.IsAnySet(nativeToVaPropertyNames))
        {
            // Only the attributes set on the entity are requested from the live application, so
            // each Update method below finds live values just for its own attribute.
            string[] usedAttributes = nativeToVaPropertyNames
                .Where(c => entity.IsValueSet(c))
                .ToArray();

            // Reads by application object id, not by appId.
            GraphObject? liveApp = await GetLiveApplicationObjectByIdAsync(applicationId, tenantId, usedAttributes);

            // Scopes and roles go first because they can issue their own live update that disables
            // removed entries. The remaining three conversions are in-memory only.
            await UpdateOAuth2PermissionScopesAsync(entity, liveApp!, applicationId, tenantId);
            await UpdateAppRolesAsync(entity, liveApp!, applicationId, tenantId);

            UpdateRequiredResourceAccess(entity, liveApp!);
            UpdateKnownClientApplications(entity, liveApp!);
            UpdatePreAuthorizedApplications(entity, liveApp!);
        }

        // Runs whether or not any va_ attribute was set.
        UpdateInfoComplexTypeAttributesIfNull(entity);
    }

    /// <summary>
    /// When "info" is present, even as null, ensures it is an object whose five URL attributes are
    /// all explicitly set, to null where the entity did not give them.
    /// </summary>
    private void UpdateInfoComplexTypeAttributesIfNull(GraphObject entity)
    {
        // info must not be null, because the policies always update this attribute
        if (!entity.IsValueSet("info"))
        {
            return;
        }

        // If "info" was set to null, a new empty object replaces it, so the loop below fills in
        // all five URL attributes.
        GraphObject? info = entity.Get<GraphObject>("info");

        if (info == null)
        {
            info = new GraphObject();
            entity.Set("info", info);
        }

        foreach (var attrName in new[] { "termsOfServiceUrl", "supportUrl", "privacyStatementUrl", "marketingUrl", "logoUrl" })
        {
            if (!info.IsValueSet(attrName))
            {
                // The third argument is passed through as given; only attributes not already set
                // are touched, so values from the caller are kept.
                info.Set(attrName, null, true);
            }
        }
    }


    /// <summary>
    /// Does not change the entity's appRoles; it only pushes the live list, with removed roles
    /// disabled, to Graph when the target dropped any.
    /// </summary>
    private async Task UpdateAppRolesAsync(GraphObject entity, GraphObject liveApp, string applicationId, string tenantId)
    {
        if (!entity.IsValueSet("appRoles"))
        {
            return;
        }

        GraphObject[]? liveAppRoles = liveApp.Get<GraphObject[]>("appRoles");
        GraphObject[]? targetAppRoles = entity.Get<GraphObject[]>("appRoles");

        // The live array is passed in and its items are changed in place by
        // UpdateDeletedItemsToDisabled, which is why it is the array sent in the update.
        await DisableDeletedAppRoles(targetAppRoles, liveAppRoles, applicationId, tenantId);
    }

    /// <summary>
    /// Sends a live PATCH of the whole live appRoles list only when at least one live role is
    /// missing from the target.
    /// </summary>
    private async Task DisableDeletedAppRoles(IEnumerable<GraphObject>? targetAppRoles, IEnumerable<GraphObject>? liveAppRoles, string applicationId, string tenantId)
    {
        bool hasRevokedApiRoles = UpdateDeletedItemsToDisabled(targetAppRoles, liveAppRoles);

        if (hasRevokedApiRoles)
        {
            logger.Debug($"Updating AppRoles of Application {applicationId}");

            GraphObject updated = new GraphObject();
            updated.Set("appRoles", liveAppRoles);

            await requestService.UpdateAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "applications", applicationId), updated, true, ExecutionFlow.Live);
        }
    }

    /// <summary>
    /// Disables removed scopes on the live app first, then moves the target scopes into
    /// api.oauth2PermissionScopes and drops the va_ attribute.
    /// </summary>
    private async Task UpdateOAuth2PermissionScopesAsync(GraphObject entity, GraphObject liveApp, string applicationId, string tenantId)
    {
        if (!entity.IsValueSet("va_oauth2PermissionScopes"))
        {
            return;
        }

        GraphObject[]? liveScopes = liveApp.Get<GraphObject[]>("va_oauth2PermissionScopes");
        GraphObject[]? targetScopes = entity.Get<GraphObject[]>("va_oauth2PermissionScopes");

        // Must run before the entity's own update, so that the live app holds the removed scopes
        // with isEnabled false before they disappear from the list.
        await DisableDeletedPermissionScopes(targetScopes, liveScopes, applicationId, tenantId);

        // An existing api object on the entity is reused, so other api values it carries stay
        // intact.
        GraphObject? api = entity.Get("api") as GraphObject;

        if (api == null)
        {
            api = new GraphObject();
            entity.Set("api", api);
        }

        api.Set("oauth2PermissionScopes", targetScopes);
        entity.Remove("va_oauth2PermissionScopes");
    }

    /// <summary>
    /// Same pattern as DisableDeletedAppRoles, but the list is nested as api.oauth2PermissionScopes
    /// in the PATCH body.
    /// </summary>
    private async Task DisableDeletedPermissionScopes(IEnumerable<GraphObject>? targetScopes, IEnumerable<GraphObject>? livePermScopes, string applicationId, string tenantId)
    {
        bool hasRevokedScopes = UpdateDeletedItemsToDisabled(targetScopes, livePermScopes);

        if (hasRevokedScopes)
        {
            GraphObject api = new GraphObject();
            api.Set("oauth2PermissionScopes", livePermScopes);

            GraphObject updated = new GraphObject();
            updated.Set("api", api);

            await requestService.UpdateAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "applications", applicationId), updated, true, ExecutionFlow.Live);
        }
    }

    /// <summary>
    /// Marks live items whose id is absent from newItems as disabled, changing the live objects in
    /// place. For example, live ids {a, b, c} and new ids {a, c} give removed {b}: b gets isEnabled
    /// false and the method returns true.
    /// </summary>
    private bool UpdateDeletedItemsToDisabled(IEnumerable<GraphObject>? newItems, IEnumerable<GraphObject>? liveItems)
    {
        // Items are matched by their "id" value only, so edits to other properties of a kept item
        // do not count as removals.
        KeyComparer<GraphObject> idComparer = new("id");

        // Calculate removed permission scopes
        List<GraphObject> removedItems = liveItems.Except(newItems, idComparer).ToList();

        // Disable removed permission scopes
        foreach (GraphObject item in liveItems.Intersect(removedItems, idComparer))
        {
            logger.Debug($"Disable {item.Dump()} ");
            // Intersect yields the elements of liveItems, so the flag lands on the live instances
            // that callers later send, not on copies held in removedItems.
            item.Set("isEnabled", false);
        }

        // Returns false when every live id is still present, and the callers then skip the PATCH.
        return removedItems.Any();
    }

    /// <summary>
    /// Rebuilds native requiredResourceAccess from the flat va_ list: entries are grouped per
    /// resource app and reduced to type and id pairs.
    /// </summary>
    private void UpdateRequiredResourceAccess(GraphObject entity, GraphObject liveApp)
    {
        if (!entity.IsValueSet("va_requiredResourceAccess"))
        {
            return;
        }

        // MergeItems returns the target items unchanged when the live array is null, so a live app
        // without this attribute still converts.
        GraphObject[] liveItems = liveApp.Get<GraphObject[]>("va_requiredResourceAccess")!;
        GraphObject[]? targetItems = entity.Get<GraphObject[]>("va_requiredResourceAccess");

        // Entries are keyed by id, type and resourceAppId together, so one id under two types or
        // two resources stays as two entries.
        IEnumerable<GraphObject> mergedResourceAccess = MergeItems(targetItems, liveItems, "id", "type", "resourceAppId");

        List<GraphObject> matchedRequiredResourceAccess = new List<GraphObject>();

        // For example, va entries (r1, Application, A), (s1, Delegated, A) and (s2, Delegated, B)
        // become two items: A with [Role r1, Scope s1] and B with [Scope s2].
        foreach (var resourceAppApccessGroup in mergedResourceAccess.GroupBy(c => c.Get<string>("resourceAppId")))
        {
            GraphObject requiredResourceAccess = new GraphObject();
            requiredResourceAccess.Set("resourceAppId", resourceAppApccessGroup.Key);

            // Only relevant properties to remember are the id's, because these objects are just references
            requiredResourceAccess.Set("resourceAccess", resourceAppApccessGroup.Select(ConvertToRawResourceAccess).ToArray());
            matchedRequiredResourceAccess.Add(requiredResourceAccess);
        }

        // Replaces the whole native list, so resource apps that are not in the va_ list are not
        // kept from the entity.
        entity.Set("requiredResourceAccess", matchedRequiredResourceAccess.ToArray());
        entity.Remove("va_requiredResourceAccess");
    }

    /// <summary>
    /// Maps va_knownClientApplications, which are soft links whose id holds an appId, back to a
    /// plain array of appIds under api.knownClientApplications.
    /// </summary>
    private void UpdateKnownClientApplications(GraphObject entity, GraphObject liveEntity)
    {
        if (!entity.IsValueSet("va_knownClientApplications"))
        {
            return;
        }

        var liveItems = liveEntity.Get<GraphObject[]>("va_knownClientApplications");

        GraphObject[]? targetItems = entity.Get<GraphObject[]>("va_knownClientApplications");

        // Only the "id" of each merged soft link is kept; SetVaKnownClientApplications sets that
        // id to the appId when it builds the links.
        var mergedResult = MergeItems(targetItems, liveItems, "id")
            .Select(c => c.Get<string>("id"));

        // Reuses the api object that UpdateOAuth2PermissionScopesAsync may have created earlier in
        // the same call, or starts a new one.
        GraphObject api = (GraphObject)(entity.Get("api") ?? new GraphObject());
        api.Set("knownClientApplications", mergedResult.ToArray());
        entity.Set("api", api);
        entity.Remove("va_knownClientApplications");
    }

    /// <summary>
    /// Converts va_preAuthorizedApplications, which name their scopes by value, into native entries
    /// that carry appId and permissionIds.
    /// </summary>
    private void UpdatePreAuthorizedApplications(GraphObject entity, GraphObject liveEntity)
    {
        if (!entity.IsValueSet("va_preAuthorizedApplications"))
        {
            return;
        }

        GraphObject[]? liveItems = liveEntity.Get<GraphObject[]>("va_preAuthorizedApplications");
        GraphObject[]? targetItems = entity.Get<GraphObject[]>("va_preAuthorizedApplications");

        // Merge by appid
        IEnumerable<GraphObject> mergedResourceAccess = MergeItems(targetItems, liveItems, "id");

        List<GraphObject> nativePreAuthorizedApplications = new List<GraphObject>();

        // Scope values can only be turned back into ids through the live application's
        // va_oauth2PermissionScopes.
        var liveScopes = liveEntity?.Get("va_oauth2PermissionScopes")! as IEnumerable<GraphObject>;

        // With no live scopes, it logs an error and returns. The va_ attribute then stays on the
        // entity and api is left unchanged.
        if (liveScopes == null || !liveScopes.Any() == true)
        {
            logger.Error($"No custom OAuth2PermissionScopes on application entity: {liveEntity.Dump()}");
            return;
        }

        // Each merged item keeps the appId in its "id", matching how
        // SetVaPreAuthorizedApplications builds them.
        foreach (GraphObject preAuthorizedApplication in mergedResourceAccess)
        {
            GraphObject preAuthorizedApplicationItem = new GraphObject();

            preAuthorizedApplicationItem.Set("appId", preAuthorizedApplication.Get("id"));

            // The join below is an inner join: for example, permissions ["read", "x"] against a
            // live scope {id g1, value "read"} give permissionIds ["g1"], and "x" is dropped.
            string[]? permissionScopeValues = preAuthorizedApplication.Get<string[]>("permissions");

            // Join scope values names with the live entity to retrieve the id
            IEnumerable<string> mergedPermissionsScopeIds = permissionScopeValues.Join(liveScopes, scopeValue => scopeValue, scope => scope.Get("value")?.ToString(), (scopeValue, scope) => scope.Get("id").ToString());

            // Ids come out in the order of permissionScopeValues, with each value matched against
            // all live scopes.
            preAuthorizedApplicationItem.Set("permissionIds", mergedPermissionsScopeIds.ToArray());

            nativePreAuthorizedApplications.Add(preAuthorizedApplicationItem);
        }

        GraphObject api = (GraphObject)(entity.Get("api") ?? new GraphObject());
        api.Set("preAuthorizedApplications", nativePreAuthorizedApplications.ToArray());
        entity.Set("api", api);
        entity.Remove("va_preAuthorizedApplications");
    }

    /// <summary>
    /// Returns the target items, at most one per key, with the items new to live listed before
    /// those already in live. The result never adds items that exist only in live.
    /// </summary>
    private static IEnumerable<GraphObject> MergeItems(GraphObject[] targetCollection, GraphObject[] liveCollection, params string[] keyNames)
    {
        // Both set operations below use this comparer over the given keys; Except and Intersect
        // also drop key duplicates within the target.
        KeyComparer<GraphObject> keyComparer = new KeyComparer<GraphObject>(keyNames);

        // If live collection is null, set collection to target collection as is
        if (liveCollection == null)
        {
            // Nothing to compare against, so the target passes through, duplicates included.
            return targetCollection;
        }

        // Calculate property items that only exist in the target collection
        List<GraphObject> removedCollectionItems = targetCollection.Except(liveCollection, keyComparer).ToList();

        // Calculate property items that have already been defined
        List<GraphObject> matchedCollectionItems = targetCollection.Intersect(liveCollection, keyComparer).ToList();

        // For example, target keys {1, 2} against live {1} give [2] then [1]; this Union uses the
        // default equality of GraphObject, not keyComparer.
        return removedCollectionItems.Union(matchedCollectionItems);
    }

    /// <summary>
    /// Batch version of PopulateVirtualAttributesAsync: it pre-reads the lookups for all items
    /// first, so the per-item steps mostly hit the cache.
    /// </summary>
    public async Task PopulateVirtualAttributesBulkAsync(IEnumerable<GraphObject> items, string tenantId)
    {
        if (!items.Any())
        {
            return;
        }

        // The requiredResourceAccess step runs only when at least one item has that attribute, and
        // the api step only when at least one has api.
        if (items.Any(c => c.IsValueSet("requiredResourceAccess")))
        {
            await PopulateRequiredResourceAccessBulkAsync(items, tenantId);
        }

        if (items.Any(c => c.IsValueSet("api")))
        {
            // Lazily collects the known-client and pre-authorized appIds of all items so they can
            // be read in one batch below.
            IEnumerable<string> appIds = CollectAppIds(items);

            await ReadApplicationsSoftLinkAsync(appIds, tenantId);

            // Each item still runs the single-entity api step; its own
            // ReadApplicationsSoftLinkAsync call skips appIds already cached by the batch above.
            foreach (GraphObject item in items)
            {
                await PopulateVaApiAttributesAsync(item, tenantId);
            }
        }
    }

    /// <summary>
    /// Collects the distinct, non-empty resourceAppIds over all items, fills the cache for them in
    /// one batch read, and then converts each item.
    /// </summary>
    public async Task PopulateRequiredResourceAccessBulkAsync(IEnumerable<GraphObject> items, string tenantId)
    {
        List<string> resourceAppIds = items
            .Where(c => c.IsValueSet("requiredResourceAccess"))
            .SelectMany(c => c.Get("requiredResourceAccess", Array.Empty<GraphObject>())!)
            .Select(c => c.Get<string>("resourceAppId"))
            .Where(c => !string.IsNullOrEmpty(c))
            .Distinct()
            .ToList();

        // Returns without converting any item when no resourceAppId was found.
        if (!resourceAppIds.Any())
        {
            return;
        }

        await ReadPublishedScopesAndRolesAsync(resourceAppIds, tenantId);

        // Items without requiredResourceAccess are skipped inside SetRequiredResourceAccessAsync,
        // so the loop can cover all items.
        foreach (GraphObject entity in items)
        {
            await SetRequiredResourceAccessAsync(entity, tenantId);
        }
    }

    /// <summary>
    /// Iterator yields appIds as strings: known clients are read as Guids and formatted,
    /// pre-authorized apps by their "appId". Duplicates are not removed here.
    /// </summary>
    private IEnumerable<string> CollectAppIds(IEnumerable<GraphObject> items)
    {
        foreach (GraphObject item in items)
        {
            Guid[]? appIds = item.Get("knownClientApplications", Array.Empty<Guid>());

            foreach (var appId in appIds)
            {
                yield return appId.ToString();
            }

            GraphObject[]? preAuthApps = item.Get("preAuthorizedApplications", Array.Empty<GraphObject>());

            foreach (GraphObject preAuthApp in preAuthApps)
            {
                yield return preAuthApp.Get<string>("appId");
            }
        }
    }

    /// <summary>
    /// Single-entity variant: it pre-reads the scopes and roles of each referenced resource app and
    /// then replaces requiredResourceAccess with va_requiredResourceAccess.
    /// </summary>
    public async Task PopulateRequiredResourceAccessAsync(GraphObject entity, string tenantId)
    {
        if (entity == null)
        {
            return;
        }

        GraphObject[]? requiredResourceAccess = entity.Get<GraphObject[]>("requiredResourceAccess");

        // A missing or empty requiredResourceAccess returns without any lookup.
        if (requiredResourceAccess?.Any() != true)
        {
            return;
        }

        List<string> resourceAppIds = requiredResourceAccess!
            .Select(c => c.Get<string>("resourceAppId"))
            .Distinct()
            .ToList();

        await ReadPublishedScopesAndRolesAsync(resourceAppIds, tenantId);

        await SetRequiredResourceAccessAsync(entity, tenantId);
    }

    /// <summary>
    /// Flattens native requiredResourceAccess into one va_ entry per resolved role or scope, each
    /// carrying the resource service principal's soft link.
    /// </summary>
    private async Task SetRequiredResourceAccessAsync(GraphObject entity, string tenantId)
    {
        GraphObject[]? requiredResourceAccess = entity.Get<GraphObject[]>("requiredResourceAccess");

        if (requiredResourceAccess?.Any() != true)
        {
            return;
        }

        // Entries from all resource apps go into one flat list; UpdateRequiredResourceAccess
        // regroups them by resourceAppId.
        List<resourceAccess> vaRequiredResourceAccessItems = new List<resourceAccess>();

        foreach (GraphObject reqResAccessItem in requiredResourceAccess!)
        {
            string resourceAppId = reqResAccessItem.Get<string>("resourceAppId");
            // Read through the cache; it is null when no service principal with this appId is
            // found, and the entries then carry no resource link.
            softLink? resourceSoftLink = await GetCachedServicePrincipalSoftLinkAsync(resourceAppId, tenantId);

            // Pull publishedPermissionScopes and appRoles of APP id
            var accessItems = reqResAccessItem.Get("resourceAccess", Array.Empty<GraphObject>())!;

            // Entries are grouped by native type, so the role or scope list of a resource is
            // fetched at most once per requiredResourceAccess item, and then from the cache.
            foreach (var accessItemGroup in accessItems.GroupBy(c => c.Get<string>("type")))
            {
                if (accessItemGroup.Key == RoleType)
                {
                    GraphObject[] appRoles = await GetCachedAppRolesOfResourceAsync(resourceAppId, tenantId);

                    foreach (GraphObject roleItem in accessItemGroup)
                    {
                        // Ids with no matching published role are dropped silently rather than
                        // kept unresolved.
                        GraphObject? appRole = appRoles.Where(c => EqualsById(c, roleItem!)).FirstOrDefault();

                        if (appRole != null)
                        {
                            resourceAccess vaRequiredResourceAccessItem = ConvertFromAppRole(appRole, resourceSoftLink, resourceAppId);
                            vaRequiredResourceAccessItems.Add(vaRequiredResourceAccessItem);
                        }
                    }
                }
                else if (accessItemGroup.Key == ScopeType)
                {
                    // Scopes are matched against the service principal's
                    // publishedPermissionScopes, the same cached list that the batch reader fills.
                    GraphObject[] permissionScopes = await GetCachedPermissionScopesOfResourceAsync(resourceAppId, tenantId);

                    foreach (GraphObject scopeItem in accessItemGroup)
                    {
                        GraphObject? permScope = permissionScopes.Where(c => EqualsById(c, scopeItem!)).FirstOrDefault();

                        if (permScope != null)
                        {
                            resourceAccess vaRequiredResourceAccessItem = ConvertFromPermScope(permScope, resourceSoftLink, resourceAppId);
                            vaRequiredResourceAccessItems.Add(vaRequiredResourceAccessItem);
                        }
                    }
                }
            }
        }

        // The native attribute is removed after the va_ one is set, so an entity never carries
        // both from this step.
        entity.Set("va_requiredResourceAccess", vaRequiredResourceAccessItems.ToArray());
        entity.Remove("requiredResourceAccess");
    }

    /// <summary>
    /// Compares the stored "id" values with Equals, so both must hold the same value type. A null
    /// id on the left never matches.
    /// </summary>
    private static bool EqualsById(GraphObject left, GraphObject right)
    {
        return left.Get("id")?.Equals(right.Get("id")) == true;
    }

    /// <summary>
    /// Builds a va_ entry from an app role: type Application and adminConsentRequired always true.
    /// </summary>
    private static resourceAccess ConvertFromAppRole(GraphObject appRole, softLink? resource, string resourceAppId)
    {
        return new resourceAccess()
        {
            id = (appRole.Get("id")!).ToString()!,
            displayName = appRole.Get<string>("displayName"),
            description = appRole.Get<string>("description"),
            allowedMemberTypes = appRole.Get<string[]>("allowedMemberTypes"),
            type = ApplicationType,
            origin = appRole.Get<string>("origin"),
            value = appRole.Get<string>("value"),
            adminConsentRequired = true,
            resource = resource,
            resourceAppId = resourceAppId
        };
    }

    /// <summary>
    /// Builds a va_ entry from a delegated scope: names come from the admin-consent fields, and
    /// adminConsentRequired is true only when the scope's type is "Admin".
    /// </summary>
    private static resourceAccess ConvertFromPermScope(GraphObject permScope, softLink? resource, string resourceAppId)
    {
        return new resourceAccess()
        {
            id = (permScope.Get("id")!).ToString()!,
            displayName = permScope.Get<string>("adminConsentDisplayName"),
            description = permScope.Get<string>("adminConsentDescription"),
            type = DelegatedType,
            value = permScope.Get<string>("value"),
            adminConsentRequired = permScope.Get<string>("type") == AdminPermScopeType,
            resource = resource,
            resourceAppId = resourceAppId
        };
    }

    /// <summary>
    /// Reverse of the va_ typing: Application becomes Role, and Delegated, or any other value,
    /// becomes Scope.
    /// </summary>
    private static GraphObject ConvertToRawResourceAccess(GraphObject item)
    {
        GraphObject resourceAccess = new GraphObject();

        // Microsoft uses inconsistent type values. 
        // The policy GET call has values: 'Scope' and ' Role'. While the Policy PATCH call has values 'Delegated' and 'Application'
        resourceAccess.Set("type", item.Get<string>("type") == ApplicationType ? RoleType : ScopeType);

        // Only type and id go back to Graph; display fields of the va_ entry are dropped.
        resourceAccess.Set("id", item.Get<string>("id"));

        return resourceAccess;
    }

    private Task<GraphObject[]> GetCachedPermissionScopesOfResourceAsync(string resourceId, string tenantId)
    {
        return GetCachedPropertyCollectionOfResourceAsync("publishedPermissionScopes", resourceId, tenantId);
    }

    private Task<GraphObject[]> GetCachedAppRolesOfResourceAsync(string resourceId, string tenantId)
    {
        return GetCachedPropertyCollectionOfResourceAsync("appRoles", resourceId, tenantId);
    }

    /// <summary>
    /// Cache key pattern "{propertyName}_{appId}_{tenantId}" matches the keys written by
    /// ReadPublishedScopesAndRolesAsync. On a miss, one live service-principal search fills it.
    /// </summary>
    private async Task<GraphObject[]> GetCachedPropertyCollectionOfResourceAsync(string propertyName, string appId, string tenantId)
    {
        return await cacheService.GetOrAddAbsoluteAsync($"{propertyName}_{appId}_{tenantId}",
        async () =>
        {
            GraphObject? servicePrincipal = await requestService.SearchFirstAsync(
                                GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "servicePrincipals"),
                                new[] { propertyName },
                                [new FilterOption($"appId eq '{appId}'")],
                                ExecutionFlow.Live);

            // A missing service principal or property yields an empty array, so callers can search
            // it without null checks.
            return servicePrincipal?.Get<GraphObject[]>(propertyName) ?? [];
        }, cacheTimeout);
    }

    /// <summary>
    /// Shares its key with the soft link that ReadPublishedScopesAndRolesAsync writes; on a miss it
    /// searches by appId and yields null when nothing is found.
    /// </summary>
    private async Task<softLink?> GetCachedServicePrincipalSoftLinkAsync(string appId, string tenantId)
    {
        return await cacheService.GetOrAddAbsoluteAsync($"microsoft.graph.servicePrincipal_{appId}_{tenantId}",
        async () =>
        {
            GraphObject? servicePrincipal = await requestService.SearchFirstAsync(
                                GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "servicePrincipals"),
                                [ "objectName", "objectPath", "objectType" ],
                                [new FilterOption($"appId eq '{appId}'")],
                                ExecutionFlow.Live);

            return servicePrincipal?.ToSoftLink();
        }, cacheTimeout);
    }

    /// <summary>
    /// Batch-reads service principals by appId and caches their scopes, roles and soft link.
    /// Failures are only logged, so later lookups fall back to single searches.
    /// </summary>
    private async Task ReadPublishedScopesAndRolesAsync(IEnumerable<string> appIds, string tenantId)
    {
        // An appId is re-read when either of its two list entries is missing from the cache.
        await bulkReader.ReadBatchAsync(appIds.Where(c => !cacheService.TryGetValue<object>($"publishedPermissionScopes_{c}_{tenantId}", out _) || !cacheService.TryGetValue<object>($"appRoles_{c}_{tenantId}", out _)),
            appId => $"{GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "servicePrincipals")}?$filter=appId eq '{appId}'",
            [ "id", "objectName", "objectPath", "objectType", "publishedPermissionScopes", "appRoles" ],
            (id, page) =>
             {
                 // The callback's id is used as the appId in every key, matching the lookups in
                 // GetCachedPropertyCollectionOfResourceAsync and
                 // GetCachedServicePrincipalSoftLinkAsync.
                 if (page != null && page.Any())
                 {
                     foreach (GraphObject servicePrincipal in page)
                     {
                         // Missing lists are cached as empty arrays, so the single-lookup fallback
                         // is not triggered for them later.
                         GraphObject[] permissionScopes = servicePrincipal.Get<GraphObject[]>("publishedPermissionScopes") ?? [];
                         GraphObject[] appRoles = servicePrincipal.Get<GraphObject[]>("appRoles") ?? [];

                         // Set permission scopes by appid
                         cacheService.SetAbsolute($"publishedPermissionScopes_{id}_{tenantId}", permissionScopes, cacheTimeout);
                         // Set app roles by appid
                         cacheService.SetAbsolute($"appRoles_{id}_{tenantId}", appRoles, cacheTimeout);
                         // Set soft link of service principal by appid
                         cacheService.SetAbsolute($"microsoft.graph.servicePrincipal_{id}_{tenantId}", servicePrincipal.ToSoftLink(), cacheTimeout);
                     }
                 }
                 else
                     logger.Warn($"No Service principal found. AppId {id}");
             },
             (id, ex) =>
             {
                 // Sometimes Microsoft reports service principal as missing, but it is available.
                 logger.Warn($"Failed to retrieve object '{id}'", ex);
             });
    }

    /// <summary>
    /// Cached soft link of an application by appId, with key prefix "microsoft.graph.application_",
    /// shared with ReadApplicationsSoftLinkAsync. It is null when no application matches.
    /// </summary>
    private async Task<softLink?> GetCachedApplicationSoftLinkAsync(string appId, string tenantId)
    {
        return await cacheService.GetOrAddAbsoluteAsync($"microsoft.graph.application_{appId}_{tenantId}",
        async () =>
        {
            GraphObject? servicePrincipal = await GetLiveApplicationObjectByAppIdAsync(appId, tenantId, "objectName", "objectPath", "objectType");

            return servicePrincipal?.ToSoftLink();
        }, cacheTimeout);
    }

    /// <summary>
    /// Searches applications by appId and returns the first match or null; only the requested
    /// attributes are fetched.
    /// </summary>
    private async Task<GraphObject?> GetLiveApplicationObjectByAppIdAsync(string appId, string tenantId, params string[] attributes)
    {
        GraphObject? obj = await requestService.SearchFirstAsync(
            GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "applications"),
            attributes,
            [new FilterOption($"appId eq '{appId}'")],
            ExecutionFlow.Live);

        return obj;
    }

    /// <summary>
    /// Gets one application by object id from the live source; TryGetAsync returns null rather than
    /// the object when it is not there.
    /// </summary>
    private async Task<GraphObject?> GetLiveApplicationObjectByIdAsync(string applicationId, string tenantId, params string[] attributes)
    {
        logger.Debug($"Get Live MsGraph Application {applicationId}, Attributes {string.Join(",", attributes)}");

        GraphObject? obj = await requestService.TryGetAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "applications", applicationId), attributes, default, ExecutionFlow.Live);

        return obj;
    }

    /// <summary>
    /// Same batch pattern as ReadPublishedScopesAndRolesAsync, but for application soft links keyed
    /// by appId; only uncached appIds are read.
    /// </summary>
    private async Task ReadApplicationsSoftLinkAsync(IEnumerable<string> appIds, string tenantId)
    {
        await bulkReader.ReadBatchAsync(
             appIds.Where(c => !cacheService.TryGetValue<object>($"microsoft.graph.application_{c}_{tenantId}", out _)),
             appId => $"{GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "applications")}?$filter=appId eq '{appId}'",
             ["id", "objectName", "objectPath", "objectType"],
             (id, page) =>
             {
                 // Keys use the callback's id as the appId, so GetCachedApplicationSoftLinkAsync
                 // finds these entries.
                 if (page != null && page.Any())
                 {
                     foreach (GraphObject application in page)
                     {
                         // Set soft link by appid
                         cacheService.SetAbsolute($"microsoft.graph.application_{id}_{tenantId}", application.ToSoftLink(), cacheTimeout);
                     }
                 }
                 else
                     logger.Warn($"No Application found: {id}");
             },
             (id, ex) =>
             {
                 // Sometimes Microsoft reports application as missing, but it is available.
                 logger.Warn($"Failed to retrieve object '{id}'", ex);
             });
    }

    /// <summary>
    /// Copies api.oauth2PermissionScopes to va_oauth2PermissionScopes after tagging each scope with
    /// an objectType. The same array instance ends up on the entity.
    /// </summary>
    private void SetVaOAuth2PermissionScopes(GraphObject entity, GraphObject api)
    {
        GraphObject[]? oauth2PermissionScopes = api.Get<GraphObject[]>("oauth2PermissionScopes");

        if (oauth2PermissionScopes != null)
        {
            // Set static objectType for permission scopes.
            // This is required because MS will resolve scope id's, but the objects itselfs do not have an odata.type/objectType.
            foreach (GraphObject obj in oauth2PermissionScopes)
            {
                obj.Set("objectType", "microsoft.graph.permissionScope");
            }

            // Runs before RemoveNativeApiAttributes, so the va_ attribute still holds the scopes
            // after the native one is dropped.
            entity.Set("va_oauth2PermissionScopes", oauth2PermissionScopes);
        }
    }

    /// <summary>
    /// Copied, not moved: acceptMappedClaims stays in api as well, since RemoveNativeApiAttributes
    /// does not remove it.
    /// </summary>
    private void SetVaAcceptMappedClaims(GraphObject entity, GraphObject api)
    {
        if (api.IsValueSet("acceptMappedClaims"))
        {
            object acceptMappedClaims = api.Get("acceptMappedClaims")!;
            entity.Set("va_acceptMappedClaims", acceptMappedClaims);
        }
    }

    /// <summary>
    /// Same copy pattern as SetVaAcceptMappedClaims; the api value is left in place.
    /// </summary>
    private void SetVaRequestedAccessTokenVersion(GraphObject entity, GraphObject api)
    {
        if (api.IsValueSet("requestedAccessTokenVersion"))
        {
            object value = api.Get("requestedAccessTokenVersion")!;
            entity.Set("va_requestedAccessTokenVersion", value);
        }
    }

    /// <summary>
    /// Resolves each known client appId to an application soft link, or to a placeholder link when
    /// no application matches, and stores them as va_knownClientApplications.
    /// </summary>
    private async Task SetVaKnownClientApplications(GraphObject entity, GraphObject api, string tenantId)
    {
        if (api.IsValueSet("knownClientApplications"))
        {
            Guid[] knownClientApplicationsItems = api.Get<Guid[]>("knownClientApplications", Array.Empty<Guid>());

            if (knownClientApplicationsItems.Any())
            {
                // The Guids become strings here, because the cache keys and soft-link ids are
                // strings.
                List<string> appIds = knownClientApplicationsItems.OfType<Guid>().Select(c => c.ToString()).ToList();

                await ReadApplicationsSoftLinkAsync(appIds, tenantId);

                List<softLink> appSoftLinks = new();

                foreach (string appId in appIds)
                {
                    // A placeholder is used when the tenant has no application with this appId, so
                    // every known client keeps an entry.
                    softLink? knownApp = await GetCachedApplicationSoftLinkAsync(appId, tenantId) ?? CreateExternalAppSoftLink(appId);
                    // The id is forced to the appId, because UpdateKnownClientApplications reads
                    // "id" to rebuild the native appId list.
                    knownApp.id = appId;
                    appSoftLinks.Add(knownApp);
                }

                if (appSoftLinks.Any())
                {
                    entity.Set("va_knownClientApplications", appSoftLinks.ToArray());
                }
            }
        }
    }

    /// <summary>
    /// Placeholder link for an appId with no application found: the name is the appId itself and
    /// the path is "undefined".
    /// </summary>
    private static softLink CreateExternalAppSoftLink(string appId)
    {
        return new()
        {
            id = appId,
            objectName = appId,
            objectPath = "undefined",
            linkType = "microsoft.graph.application",
        };
    }

    /// <summary>
    /// Turns native pre-authorized apps, whose permissionIds are scope ids, into va_ entries with
    /// an application link and the permission values by name.
    /// </summary>
    private async Task SetVaPreAuthorizedApplications(GraphObject entity, GraphObject api, string tenantId)
    {
        GraphObject[] preAuthorizedApplications = api.Get("preAuthorizedApplications", Array.Empty<GraphObject>())!;

        // With no pre-authorized apps, no va_ attribute is set.
        if (!preAuthorizedApplications.Any())
        {
            return;
        }

        // Scope ids are resolved against this application's own api scopes, which are still
        // present here because RemoveNativeApiAttributes runs afterwards.
        var permissionScopes = api.Get("oauth2PermissionScopes")! as IEnumerable<GraphObject>;

        if (permissionScopes?.Any() != true)
        {
            logger.Debug($"No custom OAuth2PermissionScopes on application entity: {entity.Dump()}");
            return;
        }

        // Pre-reads the application links of all pre-authorized apps in one batch, so the lookups
        // in the loop come from the cache.
        List<string> appIds = preAuthorizedApplications.Select(c => c.Get<string>("appId")).ToList();

        await ReadApplicationsSoftLinkAsync(appIds, tenantId);

        List<preAuthorizedApplication> vaPreAuthorizedApplications = new List<preAuthorizedApplication>();

        foreach (GraphObject preAuthorizedApplicationItem in preAuthorizedApplications)
        {
            string appId = preAuthorizedApplicationItem.Get<string>("appId");

            softLink? application = await GetCachedApplicationSoftLinkAsync(appId, tenantId) ?? CreateExternalAppSoftLink(appId);

            // For example, permissionIds ["g1"] against a scope {id g1, value "read"} give
            // permissions ["read"]; ids without a matching scope are dropped by the inner join.
            string[] preAuthorizedScopeIds = preAuthorizedApplicationItem.Get<string[]>("permissionIds");

            // Use inner join to translate permission scope ids to scope value names
            IEnumerable<string> preAuthorizedScopeValueNames = permissionScopes.Join(preAuthorizedScopeIds, scope => scope.Get("id")?.ToString(), scopeId => scopeId, (scope, scopeId) => scope.Get<string>("value"));

            preAuthorizedApplication preAuthApp = new()
            {
                id = appId,
                application = application,
                permissions = preAuthorizedScopeValueNames.ToArray()
            };

            vaPreAuthorizedApplications.Add(preAuthApp);
        }

        // The attribute is set only when at least one entry was built.
        if (vaPreAuthorizedApplications.Any())
            entity.Set("va_preAuthorizedApplications", vaPreAuthorizedApplications.ToArray());
    }

    /// <summary>
    /// Removes the three native api lists that have va_ counterparts; acceptMappedClaims and
    /// requestedAccessTokenVersion stay in api.
    /// </summary>
    private void RemoveNativeApiAttributes(GraphObject? api)
    {
        api.Remove("oauth2PermissionScopes");
        api.Remove("preAuthorizedApplications");
        api.Remove("knownClientApplications");
    }

    /// <summary>
    /// Fills the va_ api attributes from entity.api and then strips the native lists; an entity
    /// without api is left unchanged.
    /// </summary>
    public async Task PopulateVaApiAttributesAsync(GraphObject entity, string tenantId)
    {
        GraphObject? api = entity.Get<GraphObject>("api");

        if (api == null)
        {
            return;
        }

        // The three synchronous copies need no lookups and run first.
        SetVaOAuth2PermissionScopes(entity, api);
        SetVaAcceptMappedClaims(entity, api);
        SetVaRequestedAccessTokenVersion(entity, api);

        // Both async steps read api.oauth2PermissionScopes or other native lists, so they must run
        // before RemoveNativeApiAttributes.
        await SetVaKnownClientApplications(entity, api, tenantId);
        await SetVaPreAuthorizedApplications(entity, api, tenantId);

        // Runs even when the va_ steps set nothing, for example when no scopes exist for the
        // pre-authorized apps.
        RemoveNativeApiAttributes(api);
    }
}

using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Office365.Policies;

/// <summary>
/// Rewrites role definition ids in responses from the tenant-specific instance id to the id
/// returned by the role definitions endpoint for that tenant.
/// </summary>
internal sealed class RoleDefinitionIdPolicy(IRolePathTranslatorHandler pathTranslator,
    IRequestService requestService, ICacheService cacheService,
    Provider.Contracts.Query.IQueryFactory queryFactory, ILog logger, ISchema schema) :
    Cyverex.ServiceManager.Policy.Contracts.Policy(logger, PolicyType.Response, BuiltinPolicyId.RoleDefinitionId)
{
    private readonly IEdmType _roleManagementType = schema.GetEdmType("microsoft.graph.roleManagement");
    private readonly IEdmEntityType _unifiedRoleDefinitionType = schema.GetEntityType("microsoft.graph.unifiedRoleDefinition");
    private readonly IRolePathTranslatorHandler _pathTranslator = pathTranslator;
    private readonly IRequestService _requestService = requestService;
    private readonly ICacheService _cacheService = cacheService;
    private readonly IQueryFactory _queryFactory = queryFactory;

    private async Task AdjustIdAsync(GraphObject item, IRequestPath requestPath)
    {
        // Every object the provider returns is typed by the schema (the current GraphObject has
        // no dynamic form), so each one is rewritten; a null item would throw here, so callers
        // skip a roleDefinition that an expanded result did not return.
        var id = item.GetId();
        // The tenant id is taken from the request path.
        var tenantId = requestPath.GetTenantId();
        var newId = await GetRoleTemplateIdFromRoleInstanceId(id, tenantId).ConfigureAwait(false);
        if (id != newId)
        {
            item.Set("id", newId);
            // The object path is patched by text replacement, so every occurrence of the old id
            // in it changes.
            item.SetObjectPath(item.GetObjectPath().Replace(id, newId));
        }
    }

    /// <summary>
    /// Lookup failures are logged as warnings and the original id is returned, so a failed call
    /// leaves the item unchanged rather than failing the response.
    /// </summary>
    private async Task<string> GetRoleTemplateIdFromRoleInstanceId(string id, string tenantId)
    {
        try
        {
            var tenantRoleEntry = await _requestService.TryGetAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId,
                "roleManagement/directory/roleDefinitions", id), new string[] { "id" }).ConfigureAwait(false);

            if (tenantRoleEntry != null)
            {
                id = tenantRoleEntry.GetId();
            }
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to get role id via role definitions API. RoleId = {id}, Tenant = {tenantId}", ex);
        }

        return id;
    }

    public override async Task PostSearchAsync(SearchRequest request)
    {
        if (IsRoleManagementPath(request))
        {
            // Need to transform the list of role definitions to have the role template id instead of the instance id
            if (request.EntityType == _unifiedRoleDefinitionType)
            {
                // Only the current page is read and rewritten; the next and delta links are
                // carried over so paging continues against the server.
                var reader = request.GetResponse().GetOnePageReader();
                var items = await reader.ToListAsync().ConfigureAwait(false);
                foreach (var item in items)
                {
                    await AdjustIdAsync(item, request.Path).ConfigureAwait(false);
                }

                request.SetResult(new CollectionSearchResultsEnumerator(items, reader.GetNextLink(), reader.GetDeltaLink()));
            }

            // When both conditions hold the response is read a second time after SetResult, so
            // this block sees the results set above.
            if (request.Attributes.IsExpanded("roleDefinition"))
            {
                var reader = request.GetResponse().GetOnePageReader();
                var items = await reader.ToListAsync().ConfigureAwait(false);
                foreach (var item in items)
                {
                    var roleDefinition = item.Get<GraphObject>("roleDefinition", default);
                    if (roleDefinition != null)
                    {
                        await AdjustIdAsync(roleDefinition, request.Path).ConfigureAwait(false);
                    }
                }

                request.SetResult(new CollectionSearchResultsEnumerator(items, reader.GetNextLink(), reader.GetDeltaLink()));
            }
        }
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        if (IsRoleManagementPath(request))
        {
            // Need to transform the role definition to have the role template id instead of the instance id
            if (request.EntityType == _unifiedRoleDefinitionType)
            {
                await AdjustIdAsync(request.GetResponse().Item, request.Path);
                // The path is rebuilt from the item after its id changes so later handling refers
                // to the template id.
                request.Path = _queryFactory.CreatePath(request.GetResponse().Item.GetObjectPath());
            }

            if (request.Attributes.IsExpanded("roleDefinition"))
            {
                var roleDefinition = request.GetResponse().Item.Get<GraphObject>("roleDefinition", default);
                if (roleDefinition != null)
                {
                    await AdjustIdAsync(roleDefinition, request.Path).ConfigureAwait(false);
                }
            }
        }
    }

    public override async Task PostCreateAsync(CreateRequest request)
    {
        // If a created role definition id isnt the same as the template, transform the id
        if (IsRoleManagementPath(request) && request.EntityType == _unifiedRoleDefinitionType)
        {
            await AdjustIdAsync(request.CreatedEntity, request.Path).ConfigureAwait(false);
        }
    }

    public bool IsRoleManagementPath(Provider.Contracts.Requests.Request request)
    {
        // Requires both the segment name and its EDM type, so an unrelated navigation property
        // named roleManagement does not match.
        return request.Path.GetSegments().Any(s => s is NavigationPropertySegment &&
            s.Identifier.Equals("roleManagement", StringComparison.InvariantCultureIgnoreCase) &&
            s.EdmType == _roleManagementType);
    }
}

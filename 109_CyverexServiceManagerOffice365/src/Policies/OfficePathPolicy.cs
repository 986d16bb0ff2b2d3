/*
 * Computes an objectPath for each object returned by a get or search when that property is
 * selected or defaulted. Before the read, PrepareRequest makes sure id is selected, and for app
 * role assignments also principalId and principalType. After the read, SetPath builds the path for
 * a get result, or for every search page through a page handler, and SetExpandedPath does the same
 * for expanded navigation children. Paths prefer a tenant-level entity set found by FindEntitySet,
 * with special forms for group app role assignments and teams, and otherwise fall back to the
 * request path. Entity sets are cached per type until ResetAsync clears them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Policies;

internal sealed partial class OfficePathPolicy : Policy.Contracts.Policy, ISchemaCache
{
    private readonly IEdmEntityType tenantType;
    private readonly IEdmEntityType appRoleAssignmentType;
    private readonly IEdmEntityType teamType;
    private readonly IEdmEntityType groupType;
    /// <summary>
    /// Maps an entity type to its tenant entity-set name. Null results are stored too, so a type
    /// with no set is not searched again.
    /// </summary>
    private readonly ConcurrentDictionary<IEdmEntityType, string> entitySets;
    private readonly ISchema schema;

    public OfficePathPolicy(
          ILog logger
        , ISchema schema
        )
        : base(logger, PolicyType.Post, BuiltinPolicyId.OfficeObjectPath)
    {
        this.schema = schema;
        entitySets = new();
        tenantType = schema.GetEntityType("microsoft.graph.msGraphTenant");
        appRoleAssignmentType = schema.GetEntityType("microsoft.graph.appRoleAssignment");
        groupType = schema.GetEntityType("microsoft.graph.group");
        teamType = schema.GetEntityType("microsoft.graph.team");
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        PrepareRequest(request);
        return Task.CompletedTask;
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        PrepareRequest(request);
        return Task.CompletedTask;
    }

    public override Task PostSearchAsync(SearchRequest request)
    {
        if (IsPropertyRequested(request))
        {
            // The handler runs for each page as the search enumerates it, so paths are set page by
            // page.
            request.SetPageReadHandler((IEnumerable<GraphObject> page, IGraphEnumerator enumerator) =>
            {
                return ProcessPageAsync(page, request);
            });
        }
        return Task.CompletedTask;
    }

    public override Task PostGetAsync(GetObjectRequest request)
    {
        if (IsPropertyRequested(request))
        {
            var entity = request.GetResponse().Item;
            if (entity is null)
            {
                return Task.CompletedTask;
            }
            // The item's own path must be set first, because the children's paths are built from
            // it, read back just below.
            var path = new OfficePath(request.Path);
            SetPath(entity, path);
            if (request.Attributes.Expanded.Any())
            {
                var parentPath = request.GetResponse().Item.GetObjectPath();
                foreach (var prop in request.Attributes.Expanded)
                {
                    var expanded = request.GetResponse().Item.Get(prop);
                    if (expanded is null)
                    {
                        continue;
                    }
                    if (expanded is GraphObject x)
                    {
                        // Single-valued and collection-valued navigation properties are handled
                        // alike; values of any other shape are skipped.
                        SetExpandedPath(x, parentPath!, prop, path.TenantPath!);
                    }
                    else if (expanded is IEnumerable<GraphObject> collection)
                    {
                        foreach (var item in collection)
                        {
                            SetExpandedPath(item, parentPath!, prop, path.TenantPath!);
                        }
                    }
                }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Clearing the cache makes entity sets be looked up again against the tenant type on next use.
    /// </summary>
    public Task ResetAsync()
    {
        entitySets.Clear();
        return Task.CompletedTask;
    }

    private Task ProcessPageAsync(IEnumerable<GraphObject> page, SearchRequest request)
    {
        if (page is not null && page.Any())
        {
            var path = new OfficePath(request.Path);
            foreach (var entity in page)
            {
                SetPath(entity, path);
            }
        }

        return Task.CompletedTask;
    }

    private void SetPath(GraphObject entity, OfficePath path)
    {
        // Skips requests without an entity type, action targets, and objects that already carry an
        // objectPath, so an existing path is never overwritten.
        if (path.RequestPath.EntityType is null || entity.IsValueSet("objectPath") || path.RequestPath.TargetType == TargetType.Action)
        {
            return;
        }

        IEdmEntityType? entityType = null;

        // The object's own objectType takes precedence over the request's type, so derived objects
        // in a collection can map to their own entity set.
        var objectType = entity.Get<string>("objectType");
        if (objectType is not null)
        {
            entityType = schema.GetEntityType(objectType);
        }

        string? objectPath = null;

        if (path.HasTenantPath)
        {
            if (entityType == appRoleAssignmentType)
            {
                objectPath = GetAppAsignmentPath(entity, path);
            }
            else if (entityType == teamType)
            {
                objectPath = GetTeamPath(entity, path);
            }
            // The tenant entity-set form applies only to paths with more than five segments that
            // are neither containment nor recycle-bin paths; for example, set users and id 42 give
            // TenantPath/users/42.
            if (objectPath is null && path.RequestPath.SegmentCount > 5 && !path.RequestPath.IsContainted && !path.IsRecyclebin)
            {
                var entityset = FindEntitySet(entityType ?? path.RequestPath.EntityType);
                if (entityset is not null)
                {
                    objectPath = $"{path.TenantPath}/{entityset}/{entity.GetId()}";
                }
            }
        }

        // Fallback: for a collection request with default path P and id 42 the result is P/42; for
        // a single-object request it is P itself.
        objectPath ??= path.IsCollection ? path.DefaultPath + "/" + entity.GetId() : path.DefaultPath;
        entity.SetObjectPath(objectPath);
    }

    private void SetExpandedPath(GraphObject entity, string parentPath, string linkProperty, string tenantPath)
    {
        if (entity.IsValueSet("objectPath"))
        {
            return;
        }

        string? objectPath = null;

        var objectType = entity.Get<string>("objectType");
        // Children use the tenant entity set when their objectType maps to one; otherwise the path
        // is parent/linkProperty/id, for example P/members/42.
        if (objectType is not null && tenantPath is not null)
        {
            var entityType = schema.GetEntityType(objectType);
            var entityset = FindEntitySet(entityType);
            if (entityset is not null)
            {
                objectPath = $"{tenantPath}/{entityset}/{entity.GetId()}";
            }
        }

        objectPath ??= $"{parentPath}/{linkProperty}/{entity.GetId()}";
        entity.SetObjectPath(objectPath);
    }

    private string? GetAppAsignmentPath(GraphObject entity, OfficePath path)
    {
        var appAssignment = entity.Get<string>("principalType");
        var principalId = entity.Get("principalId");
        // Only group principals qualify, and only when the segment two from the end is not already
        // a group; otherwise this returns null and the later rules decide.
        if (!string.IsNullOrEmpty(appAssignment) &&
            principalId is Guid &&
            appAssignment.Equals("Group") &&
            path.RequestPath.GetReverseSegment(2).EdmType.AsElementType() != groupType)
        {
            return GraphPath.Build(path.TenantPath!, "groups", principalId.ToString(), "appRoleAssignments", entity.GetId());
        }
        return null;
    }

    private string? GetTeamPath(GraphObject entity, OfficePath path)
    {
        var id = entity.GetId();
        // A team with no id in its payload takes the last key of an instance path.
        if (id is null && path.RequestPath.IsInstance)
        {
            id = path.RequestPath.LastKey;
        }

        if (id is null)
        {
            return null;
        }

        return GraphPath.Build(path.TenantPath!, "teams", id);
    }

    private bool IsPropertyRequested(ReadRequest request)
    {
        return request.Attributes.IsSelectedOrDefault("objectPath");
    }

    private void PrepareRequest(ReadRequest request)
    {
        if (IsPropertyRequested(request))
        {
            // set required selects to evaluate path
            if (!request.Attributes.IsSelectedOrDefault("id"))
            {
                request.Attributes.AddSelected("id");
                // GetAppAsignmentPath reads principalId and principalType; they are only added
                // when id also had to be added.
                if (request.EntityType == appRoleAssignmentType)
                {
                    request.Attributes.AddSelected("principalId");
                    request.Attributes.AddSelected("principalType");
                }
            }
        }
    }

    private string? FindEntitySet(IEdmEntityType edmEntityType)
    {
        return entitySets.GetOrAdd(edmEntityType, _ =>
        {
            // Picks the first non-containment collection navigation property on the tenant type
            // whose element type equals the given type, and uses its name as the entity-set
            // segment.
            var navProperty = tenantType.DeclaredProperties
                .OfType<IEdmNavigationProperty>()
                .FirstOrDefault(item => !item.ContainsTarget && item.Type.IsCollection() && item.Type.Definition.AsElementType() == edmEntityType);
            return navProperty?.Name;
        });
    }

    internal partial class OfficePath
    {
        /// <summary>
        /// TenantPath is computed once per request path; DefaultPath and IsRecyclebin are computed
        /// on first use and then reused.
        /// </summary>
        public OfficePath(IRequestPath path)
        {
            RequestPath = path;
            TenantPath = path.GetTenantPath();
            HasTenantPath = TenantPath is not null;
        }

        internal IRequestPath RequestPath { get; }

        internal bool IsCollection => RequestPath.IsMultiTarget;

        private string? defaultPath;

        internal string DefaultPath => defaultPath ??= RequestPath.ToString(true);

        internal string? TenantPath { get; }

        internal bool HasTenantPath { get; }

        private bool? isRecyclebin;

        internal bool IsRecyclebin => isRecyclebin ??= RequestPath.IsOfficeRecycleBinPath();
    }
}

/*
 * Shapes requests that touch managed systems. Under the GraphPath.ManagedSystems root, a request
 * for the managedSystem entity type is answered by merging tenants and domains, and writes there
 * are refused. External searches of live systems drop disabled entries. Reads that expand
 * "managedSystem" get the system attached from IManagementSystems after the read. The Pre hooks
 * add the attributes that the Post hooks need: "disabled" for filtering and "managedSystemId" for
 * the lookup.
 */
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using MoreLinq.Extensions;

namespace Cyverex.ServiceManager.Configuration.Policies
{
    internal sealed class ManagedSystemsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Matched exactly, not by inheritance, to detect requests against the virtual systems
        /// root.
        /// </summary>
        private readonly IEdmEntityType systemType;
        /// <summary>
        /// Live systems and their subtypes get filtering of disabled entries on external requests.
        /// </summary>
        private readonly IEdmEntityType liveSystemType;
        private readonly IRequestService requestService;
        /// <summary>
        /// The "managedSystem" navigation declared on the base entity type, compared by reference
        /// in PreGetAsync.
        /// </summary>
        private readonly IEdmNavigationProperty mgmtSystemProperty;

        private readonly IManagementSystems managementSystems;

        /// <summary>
        /// All three schema lookups run once, here, so every later check is a plain comparison.
        /// </summary>
        public ManagedSystemsPolicy(log4net.ILog logger, ISchema schema, IManagementSystems managementSystems, IRequestService requestService) : base(logger, PolicyType.ReadWrite, BuiltinPolicyId.ManagedSystems)
        {
            this.requestService = requestService;
            this.managementSystems = managementSystems;
            systemType = schema.GetEntityType("cyverex.graph.managedSystem");
            liveSystemType = schema.GetEntityType("cyverex.graph.managedLiveSystem");
            mgmtSystemProperty = schema.GetNavigationProperty(schema.GetEntityType("cyverex.graph.entity"), "managedSystem");
        }

        public override async Task PostSearchAsync(SearchRequest request)
        {
            if (request.IsExternal && request.EntityType.IsOrInheritsFrom(liveSystemType))
            {
                // The whole response is read into memory so that disabled systems can be filtered
                // out.
                var results = await request.GetResponse().GetReader().ToListAsync();
                var filtered = results.Where(c => !c.IsDisabled());
                // The result is replaced only when something was removed; otherwise the original
                // response stays as it is.
                if (filtered.Count() < results.Count)
                {
                    request.SetResult(new CollectionSearchResultsEnumerator(filtered));
                }
            }
            else if (request.Attributes.IsOriginallyExpanded("managedSystem"))
            {
                // Expansion is deferred to page reads, so each page resolves its systems in one
                // grouped pass.
                request.SetPageReadHandler(async (page, enumerator) =>
                {
                    await ExpandPageAsync(page, request);
                });
            }
        }

        public override async Task PreSearchAsync(SearchRequest request)
        {
            if (IsSystemsRootRequest(request))
            {
                // Top, order and skip are removed from the downstream queries because paging must
                // apply to the merged tenants-plus-domains list, not to each source on its own.
                var options = request.QueryOptions.Build().Where(item => item is not TopOption && item is not OrderOption && item is not SkipOption).ToList();
                // A null attribute list asks the source for all attributes.
                var attrs = request.QueryOptions.Attributes.IsAllSelected ? null : request.QueryOptions.Attributes.All;
                IEnumerable<GraphObject> all = await requestService.SearchAllAsync(GraphPath.Tenants, attrs, options, request.Flow);
                all = all.Concat(await requestService.SearchAllAsync(GraphPath.Domains, attrs, options, request.Flow));

                var order = request.QueryOptions?.Order;
                if (order != null && order.Value != null)
                {
                    // Only the first token of the order text is used as the property name; for
                    // example, "displayName desc" sorts by "displayName". The direction comes from
                    // order.Direction.
                    var prop = order.Value.Split(" ").First();
                    if (order.Direction == OrderByDirection.Ascending)
                    {
                        all = all.OrderBy(item => item.Get(prop));
                    }
                    else
                    {

                        all = all.OrderByDescending(item => item.Get(prop));
                    }
                }

                // A value of zero is treated as "not requested" for both skip and top.
                if (request.QueryOptions.Skip != 0)
                {
                    all = all.Skip(request.QueryOptions.Skip);
                }

                if (request.QueryOptions.Top != 0)
                {
                    all = all.Take(request.QueryOptions.Top);
                }

                // Materialized so the merged, sorted and paged list is evaluated once before it is
                // handed over as the result.
                var enumerator = new CollectionSearchResultsEnumerator(all.ToArray());
                request.SetResult(enumerator);
                request.SetHandlerId(Id);
            }
            else
            {
                PreRead(request);
            }
        }

        public override async Task PreGetAsync(GetObjectRequest request)
        {
            if (request is GetEntityRequest getEntityRequest)
            {
                if (IsSystemsRootRequest(request))
                {
                    var attrs = request.QueryOptions.Attributes.IsAllSelected ? null : request.QueryOptions.Attributes.All;
                    // Tenants are tried first, so if a key exists as both a tenant and a domain,
                    // the tenant is returned.
                    var entity = await requestService.TryGetAsync(new[] { GraphPath.Tenants, request.Path.LastKey }, attrs, request.QueryOptions.Build(), request.Flow);
                    entity ??= await requestService.TryGetAsync(new[] { GraphPath.Domains, request.Path.LastKey }, attrs, request.QueryOptions.Build(), request.Flow);
                    // A key found in neither source ends the request with ObjectNotFoundException
                    // for the original path.
                    if (entity == null)
                    {
                        throw new ObjectNotFoundException(request.Path);
                    }
                    request.SetResult(entity);
                    request.SetHandlerId(Id);
                }
                else
                {
                    PreRead(request);
                }
            }
            else if (request is GetNavigationRequest getNavigationRequest && getNavigationRequest.Property == mgmtSystemProperty)
            {
                // Navigating from an entity to its managedSystem is answered from
                // IManagementSystems by the entity's path, not by the underlying store.
                request.SetResult(await GetMgmtSystemAsync(getNavigationRequest.Path.GetEntityPath()));
                request.SetHandlerId(Id);
            }
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (request is GetEntityRequest getEntityRequest && request.Attributes.IsOriginallyExpanded("managedSystem"))
            {
                var item = ((EntityRequestResponse)getEntityRequest.GetResponse()).Item;
                // The system is fetched only when the response does not already carry a
                // "managedSystem" value.
                if (item?.IsValueSet("managedSystem") != true)
                {
                    await GetExpandedSystemAsync(item!);
                }
            }
        }

        public override Task PreDeleteAsync(DeleteRequest request)
        {
            if (IsSystemsRootRequest(request))
            {
                throw new Common.Contracts.Exceptions.NotAllowedException();
            }
            return Task.CompletedTask;
        }

        public override Task PreModifyAsync(ModifyRequest request)
        {
            if (IsSystemsRootRequest(request))
            {
                throw new Common.Contracts.Exceptions.NotAllowedException();
            }
            return Task.CompletedTask;
        }

        public override Task PreCreateAsync(CreateRequest request)
        {
            if (IsSystemsRootRequest(request))
            {
                throw new Common.Contracts.Exceptions.NotAllowedException();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Both conditions must hold: the exact systemType, and a path starting with
        /// GraphPath.ManagedSystems, compared without regard to case.
        /// </summary>
        private bool IsSystemsRootRequest(Request request)
        {
            return request.EntityType == systemType && request.Path.ToString(true).StartsWith(GraphPath.ManagedSystems, StringComparison.OrdinalIgnoreCase);
        }

        private void PreRead(ReadRequest request)
        {
            // "disabled" is added only when the caller has an explicit selection, so that
            // PostSearchAsync can evaluate IsDisabled on each result.
            if (request.IsExternal && request.EntityType.IsOrInheritsFrom(liveSystemType) && request.Attributes.IsAnySelected)
            {
                request.Attributes.AddSelected("disabled");
            }

            // Expansion needs "managedSystemId" in the data, because GetExpandedSystemAsync and
            // ExpandPageAsync look the system up by that id.
            if (request.Attributes.IsExpanded("managedSystem") && request.Attributes.IsAnySelected)
            {
                request.Attributes.AddSelected("managedSystemId");
            }
        }

        private async Task<GraphObject> GetMgmtSystemAsync(IRequestPath entityPath)
        {
            var path = entityPath.ToString(true);
            var system = await managementSystems.TryGetSystemByEntityPathAsync(path);
            // An unresolved path is logged at warning level, when enabled, and then reported as
            // NotFoundException.
            if (system == null)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Failed to get a managed system for " + path);
                };
                throw new Common.Contracts.Exceptions.NotFoundException();
            }
            return system;
        }

        private async Task GetExpandedSystemAsync(GraphObject entity)
        {
            // An entity with no system id is left unchanged. When the id is present, the lookup
            // result is set even if it is null.
            var systemId = entity.GetManagedSystemId();
            if (!string.IsNullOrEmpty(systemId))
            {
                var system = await managementSystems.TryGetSystemAsync(systemId);
                entity.Set("managedSystem", system, false);
            }
        }

        private async Task ExpandPageAsync(IEnumerable<GraphObject> page, SearchRequest request)
        {
            if (page == null)
            {
                return;
            }

            // Entities that already carry a "managedSystem" value are skipped; an empty remainder
            // ends the work early.
            var entities = page.Where(c => !c.IsValueSet("managedSystem")).ToArray();
            if (!entities.Any())
            {
                return;
            }

            // An entity without its own id falls back to the live-system key in the request path.
            // If both are missing, the group key is empty and that group is skipped.
            var pathSystemId = request.Path.LastKeyByType(liveSystemType);
            // Grouping by id means each distinct system is looked up once. For example, ids A, A,
            // B, null, null with path key C give groups A(2), B(1) and C(2), which is three
            // lookups for five entities.
            foreach (var systemGroup in entities.GroupBy(c => c.GetManagedSystemId() ?? pathSystemId ?? string.Empty))
            {
                if (!string.IsNullOrEmpty(systemGroup.Key))
                {
                    var system = await managementSystems.TryGetSystemAsync(systemGroup.Key);
                    systemGroup.ForEach(i => i.Set("managedSystem", system, true));
                }
            }
        }
    }
}

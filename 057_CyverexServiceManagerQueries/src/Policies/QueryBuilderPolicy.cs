/*
 * Computes the effective filter of query objects. When a query object is read with effectiveFilter
 * selected, or with all attributes selected, the filter is built by the queries service and
 * written into the response. The buildQueryFilter action on saved queries takes the query either
 * from the action body (multi-target) or from the stored entity. It validates the query, builds
 * its filter and combines that filter with an optional additional filter before setting it as the
 * action result.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Queries.Policies
{
    internal sealed class QueryBuilderPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType savedQueryType;
        private readonly IEdmEntityType queryObjectType;
        private readonly IRequestService requestService;
        private readonly IQueriesService queriesService;

        public QueryBuilderPolicy(ILog logger, ISchema schema, IRequestService requestService, IQueriesService queriesService)
            : base(logger: logger, type: PolicyType.Event, policyId: BuiltinPolicyId.QueryBuilder)
        {
            savedQueryType = schema.GetEntityType("cyverex.graph.savedQuery");
            queryObjectType = schema.GetEntityType("cyverex.graph.queryObject");
            this.queriesService = queriesService;
            this.requestService = requestService;
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // Inherited query types are also handled, and the filter is built only when the caller
            // asked for it, either by name or through a select-all.
            if (request.EntityType.IsOrInheritsFrom(queryObjectType) && (
                request.Attributes.IsSelected("effectiveFilter") || request.Attributes.IsAllSelected))
            {
                Schema.Contracts.Models.GraphObject? query;
                // With all attributes selected, the response item already holds the full query;
                // otherwise it holds only the selected attributes, so the full object is reloaded
                // by path.
                if (request.Attributes.IsAllSelected || request.Attributes.IsNothingSelected)
                {
                    query = request.GetResponse().Item;
                }
                else
                {
                    query = await requestService.TryGetAsync(request.Path.ToString(true));
                }

                if (query != null)
                {
                    // The built filter may be null, and it is written into the response as
                    // returned.
                    string? filter = await queriesService.BuildFilterAsync(query);
                    request.GetResponse().Item.Set("effectiveFilter", filter);
                }
            }
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // Only the buildQueryFilter action on the exact saved query type is handled here.
            if (request.EntityType != savedQueryType || request.Action != "buildQueryFilter")
            {
                return;
            }

            string? extraFilter = request.GetParameter<string?>("additionalFilter");
            Schema.Contracts.Models.GraphObject query;
            // A multi-target call has no single stored entity, so the query comes from the
            // queryBody parameter and must be present; otherwise the stored query at the request
            // path is loaded.
            if (request.IsMultiTarget)
            {
                query = request.GetParameter<Schema.Contracts.Models.GraphObject?>("queryBody");
                EnsureThat.EnsureArg.IsNotNull(query);
            }
            else
            {
                query = await requestService.GetAsync(request.Path.ToString(true));
            }

            // This might throw
            await queriesService.ValidateQueryAsync(query);

            string? filter = await queriesService.BuildFilterAsync(query);
            // For example, filter "a eq 1" with extra "b eq 2" gives "(a eq 1) and (b eq 2)"; an
            // empty or null built filter is replaced by the extra filter, and a null extra leaves
            // the filter unchanged.
            if (extraFilter != null)
            {
                if (string.IsNullOrEmpty(filter))
                {
                    filter = extraFilter;
                }
                else
                {
                    filter = $"({filter}) and ({extraFilter})";
                }
            }
            request.SetResult(filter);
        }
    }
}

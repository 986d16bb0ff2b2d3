/*
 * Guards the savedQuery entity across its life cycle. On create it checks that the target type
 * exists, that the name is unique within that target type, and that the advanced filter and the
 * whole query are valid through the queries service. On update it rejects built-in queries and
 * changes of target type, rechecks the name while excluding the query itself, and validates the
 * stored fields merged with the patch. It refuses deletion while alert rules or reporting jobs
 * hang under the query. It answers searches on the queryResults navigation by running the saved
 * query. The constructor resolves the entity type and navigation property from the schema once,
 * and every hook compares requests against them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using CommonExceptions = Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Queries.Policies
{
    /// <summary>
    /// Policy that validates and executes saved qeuries
    /// </summary>
    internal sealed class SavedQueryPolicy : Policy.Contracts.Policy
    {
        private readonly ISchema schema;
        /// <summary>
        /// Every hook returns early unless the request targets this exact entity type.
        /// </summary>
        private readonly Microsoft.OData.Edm.IEdmEntityType queryType;

        /// <summary>
        /// PreSearchAsync intercepts only searches along this property.
        /// </summary>
        private readonly Microsoft.OData.Edm.IEdmNavigationProperty _queryResultsNavigation;

        private readonly IRequestService requestService;
        private readonly IQueriesService queriesService;
        private readonly IDisplayTypes displayTypes;

        public SavedQueryPolicy(log4net.ILog logger,
            ISchema schema,
            IDisplayTypes displayTypes,
            IQueriesService queriesService,
            IRequestService requestService
            ) : base(logger, PolicyType.Action, BuiltinPolicyId.SavedQuery)
        {
            this.requestService = requestService;
            this.queriesService = queriesService;
            this.queryType = schema.GetEntityType("cyverex.graph.savedQuery");

            this._queryResultsNavigation = schema.GetNavigationProperty(queryType, "queryResults");

            this.schema = schema;
            this.displayTypes = displayTypes;
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            if (request.EntityType != queryType)
                return;

            // A missing targetType is rejected with BadRequest before any lookup, while a type the
            // schema doesn't know gives NotFound.
            string type = request.Item.Get<string>("targetType");
            if (type == null)
            {
                logger.Warn($"Missing target type. Query: {request.Item}");
                throw new CommonExceptions.BadRequestException(Errors.Queries_TargetTypeIsMissing);
            }
            if (schema.GetStructuredType(type) == null)
            {
                logger.Warn($"Invalid target type: {type} Query: {request.Item}");
                throw new CommonExceptions.NotFoundException(string.Format(Errors.Queries_TargetTypeIsIncorrect, type));
            }

            string queryName = request.Item.GetName();
            // Names are unique per target type only, so two queries named 'A' may coexist if their
            // targetType differs. Only the id is fetched because any hit is enough to raise
            // Conflict.
            var queriesWithSameName = await requestService.SearchFirstAsync(GraphPath.Queries, new[] { "id" },
                new QueryOption[] { new FilterOption($"name eq '{UriHelper.EscapeValue(queryName)}' and targetType eq '{type}'") });

            if (queriesWithSameName != null)
            {
                throw new CommonExceptions.ConflictException(string.Format(Errors.Queries_NonUniqueName, queryName));
            }

            // The advanced filter is checked against the target type first, then the whole item is
            // validated.
            if (request.Item.IsValueSet("advancedFilter"))
            {
                await queriesService.ValidateAdvancedFilterAsync(request.Item.Get<string>("advancedFilter"), type);
            }
            await queriesService.ValidateQueryAsync(request.Item);
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (request.EntityType != queryType || !(request is UpdateEntityRequest))
                return;

            var update = request as UpdateEntityRequest;

            // Only targetType, builtIn and name are read; the later checks and the merged
            // validation object are built from these.
            var existing = await requestService.TryGetAsync(request.Path.ToString(true), new[] { "targetType", "builtIn", "name" });

            // builtIn defaults to false when absent, so only queries explicitly marked built-in
            // are locked against patching.
            if (existing.Get<bool>("builtIn", false))
            {
                throw new CommonExceptions.NotAllowedException(Errors.Queries_PatchNotAllowed);
            }

            string existingType = existing.Get<string>("targetType");
            string existingName = existing.GetName();
            string queryName = update.Item.GetName();
            string type = update.Item.Get<string>("targetType");

            if (type != null)
            {
                if (schema.GetStructuredType(type) == null)
                {
                    logger.Warn($"Invalid target type: {type} Query: {update.Item}");
                    throw new CommonExceptions.NotFoundException(string.Format(Errors.Queries_TargetTypeIsIncorrect, type));
                }

                // The target type can't be changed. The comparison ignores case, so sending 'Foo'
                // for a stored 'foo' passes, while any other type raises Conflict naming the
                // stored display type.
                if (!type.Equals(existingType, StringComparison.OrdinalIgnoreCase))
                {
                    throw new CommonExceptions.ConflictException(string.Format(Errors.Queries_TargetTypeConflict, queryName ?? existingName, displayTypes.GetDisplayType(existingType)));
                }
            }

            // From here type holds the effective target type, so an update that only renames still
            // checks uniqueness and the advanced filter against the stored type.
            type ??= existingType;

            if (queryName != null)
            {
                // Excluding the query's own key lets a query keep its current name. Renaming to
                // 'A' under type T fails only if a query with another id has name 'A' and type T.
                var queriesWithSameName = await requestService.SearchFirstAsync(GraphPath.Queries, new[] { "id" },
                new QueryOption[] { new FilterOption($"name eq '{UriHelper.EscapeValue(queryName)}' and targetType eq '{type}' and id ne '{request.Path.LastKey}'") });

                if (queriesWithSameName != null)
                {
                    throw new CommonExceptions.ConflictException(string.Format(Errors.Queries_NonUniqueName, queryName));
                }
            }

            if (update.Item.IsValueSet("advancedFilter"))
            {
                await queriesService.ValidateAdvancedFilterAsync(update.Item.Get<string>("advancedFilter"), type);
            }

            // Validation runs on a clone of the stored fields with the update merged in, so the
            // query is checked as it would look after the patch. The clone holds only the three
            // fetched fields plus whatever the update sets.
            var newQuery = existing.Clone();
            newQuery.Merge(update.Item, false);
            await queriesService.ValidateQueryAsync(newQuery);
        }

        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType != queryType)
                return;

            // Deletion is refused while any alert rule or reporting job is found under this
            // query's path. The error lists each dependent as its display type followed by its
            // quoted object name.
            var rules = await requestService.SearchAllAsync(GraphPath.Build(request.Path.ToString(true), "alertRules"), new[] { "objectPath", "objectName", "displayType" });
            var reportingJobs = await requestService.SearchAllAsync(GraphPath.Build(request.Path.ToString(true), "reportingJobs"), new[] { "objectPath", "objectName", "displayType" });
            if (rules?.Any()== true
                || reportingJobs?.Any()== true)
            {
                var queryRequest=await requestService.TryGetAsync(request.Path.ToString(true), new[] { "objectName" });
                var details = new List<string>();
                if (rules?.Any() == true)
                {
                    details.AddRange(rules.Select(rule => $"{rule.GetDisplayType()} '{GraphExtension.GetObjectName(rule)}'"));
                }
                if (reportingJobs?.Any() == true)
                {
                    details.AddRange(reportingJobs.Select(job => $"{job.GetDisplayType()} '{job.GetObjectName()}'"));
                }
                throw new CommonExceptions.NotAllowedException(Errors.Queries_CannotBeDeleted, queryRequest.GetObjectName(), string.Join(", ", details));
            }
        }

        public override async Task PreSearchAsync(SearchRequest request)
        {
            // Only navigation searches along queryResults are served here, and every other search
            // passes through untouched.
            if (request is not SearchNavigationRequest search)
                return;

            if (search.Property != this._queryResultsNavigation)
                return;

            var name = new[] { "effectiveFilter", "name", "id", "defaultTarget", "preExecutionActions", "postExecutionActions" };
            // Dropping the last segment turns the queryResults path into the path of the saved
            // query itself, which is read with just the fields needed to run it.
            var existing = await requestService.GetAsync<savedQuery>(search.Path.RemoveLastSegment().ToString(true), name, null);
            var results = await queriesService.GetQueryResults(existing, request.QueryOptions);

            // The executed query's results become the search response, and this policy's Id is
            // recorded as the handler.
            request.SetResult(results);
            request.SetHandlerId(Id);
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            var entityType = request.EntityType;

            return Task.CompletedTask;
        }
    }
}

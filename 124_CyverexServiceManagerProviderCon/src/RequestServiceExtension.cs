/*
 * Extension methods on IRequestService that turn path segments into a single path with
 * GraphPath.Build and fix result types to GraphObject before forwarding to the service. They also
 * add higher-level patterns on top of the service calls: reading one property, draining every
 * search page or just one, and turning a raw filter string into a filter option. Further patterns
 * test existence or delete without throwing, look up ids in parallel batches, and pick a name that
 * is not taken yet. Each method works only through the passed service and keeps no state of its
 * own, so calls may come in any order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;
using Microsoft.Extensions.Primitives;
using MoreLinq;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public static class RequestServiceExtension
    {
        /// <summary>
        /// Rejects a null path before forwarding; the optional arguments go to the service
        /// unchanged, including nulls.
        /// </summary>
        public static Task<GraphObject> GetAsync(
            this IRequestService requestService,
            string path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            EnsureArg.IsNotNull(path);

            return requestService.GetAsync<GraphObject>(path, attributes, options, flow, customOptions);
        }

        /// <summary>
        /// Requests just the one named property, then reads it from the returned object with
        /// default(T) as the fallback value passed to Get.
        /// </summary>
        public static async Task<T> GetPropertyAsync<T>(
            this IRequestService requestService,
            string path,
            string property,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            EnsureArg.IsNotNull(path);

            // A single-element attribute list limits the fetch to the property that is about to be
            // read.
            var item = await requestService.GetAsync<GraphObject>(path, new List<string> { property }, options, flow,
                customOptions);

            return item.Get(property, default(T));
        }

        /// <summary>
        /// Returns the raw search response, so paging is left to the caller, unlike SearchAllAsync
        /// and SearchPageAsync.
        /// </summary>
        public static Task<SearchResponse> SearchAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return requestService.SearchAsync(GraphPath.Build(path), attributes, options, flow, customOptions);
        }

        /// <summary>
        /// Joins the segments and delegates to the string overload, which performs the null check
        /// on the built path.
        /// </summary>
        public static Task<List<GraphObject>> SearchAllAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return SearchAllAsync(requestService, GraphPath.Build(path), attributes, options, flow, customOptions);
        }

        /// <summary>
        /// Runs one search and drains its reader into a list, so the whole result set ends up in
        /// memory.
        /// </summary>
        public static async Task<List<GraphObject>> SearchAllAsync(
            this IRequestService requestService,
            string path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            EnsureArg.IsNotNull(path);

            var response = await requestService.SearchAsync(path, attributes, options, flow, customOptions);

            // int.MaxValue as the limit means the reader is read to its end rather than stopped at
            // a fixed count.
            return await response.GetReader().ToListAsync(int.MaxValue);
        }

        /// <summary>
        /// Works like SearchAllAsync but takes a raw filter string instead of prepared options, and
        /// sends no custom options.
        /// </summary>
        public static async Task<List<GraphObject>> QueryAllAsync(
            this IRequestService requestService,
            string path,
            string filter,
            IEnumerable<string> attributes = default,
            ExecutionFlow flow = default)
        {
            EnsureArg.IsNotNull(path);

            // Stays null when no filter is given, so the search runs unfiltered instead of with an
            // empty filter clause.
            QueryOption[] queryOptions = default;

            // Example: a filter of null or "" leaves the options null, while any other string
            // becomes a one-element array holding a FilterOption.
            if (!string.IsNullOrEmpty(filter))
            {
                queryOptions = new QueryOption[]
                {
                    new FilterOption(filter),
                };
            }

            var response = await requestService.SearchAsync(
                path,
                attributes,
                queryOptions,
                flow,
                null);

            return await response.GetReader().ToListAsync(int.MaxValue);
        }

        /// <summary>
        /// Joins the segments and delegates to the string overload below.
        /// </summary>
        public static Task<List<GraphObject>> SearchPageAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return SearchPageAsync(requestService, GraphPath.Build(path), attributes, options, flow, customOptions);
        }

        public static async Task<List<GraphObject>> SearchPageAsync(
            this IRequestService requestService,
            string path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            EnsureArg.IsNotNull(path);

            var response = await requestService.SearchAsync(path, attributes, options, flow, customOptions);

            // GetOnePageReader reads only the first page of the response, so the list can be
            // shorter than the full match count that SearchAllAsync would return.
            return await response.GetOnePageReader().ToListAsync();
        }

        /// <summary>
        /// Forwards to the generic SearchFirstAsync with GraphObject as the element type, after the
        /// null check on the path.
        /// </summary>
        public static Task<GraphObject> SearchFirstAsync(
            this IRequestService requestService,
            string path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            EnsureArg.IsNotNull(path);

            return requestService.SearchFirstAsync<GraphObject>(path, attributes, options, flow, customOptions);
        }

        /// <summary>
        /// Joins the segments first, then goes through the string overload and its null check.
        /// </summary>
        public static Task<GraphObject> SearchFirstAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return SearchFirstAsync(requestService, GraphPath.Build(path), attributes, options, flow, customOptions);
        }

        /// <summary>
        /// Builds the filter option the same way QueryAllAsync does and sends no custom options.
        /// </summary>
        public static Task<GraphObject> QueryFirstAsync(
            this IRequestService requestService,
            string path,
            string filter,
            IEnumerable<string> attributes = default,
            ExecutionFlow flow = default)
        {
            EnsureArg.IsNotNull(path);

            QueryOption[] queryOptions = default;

            if (!string.IsNullOrEmpty(filter))
            {
                queryOptions = new QueryOption[]
                {
                    new FilterOption(filter),
                };
            }

            return requestService.SearchFirstAsync<GraphObject>(
                path,
                attributes,
                queryOptions,
                flow,
                null);
        }

        /// <summary>
        /// This overload returns a GraphObject through the generic UpdateAsync, whereas the
        /// string-path overload returns an UpdateResponse; patch is forwarded as given.
        /// </summary>
        public static Task<GraphObject> UpdateAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            GraphObject values,
            bool patch = false,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return requestService.UpdateAsync<GraphObject>(GraphPath.Build(path), values, patch, flow, customOptions);
        }

        /// <summary>
        /// Returns UpdateResponse rather than GraphObject, so callers switching between path forms
        /// get a different result type.
        /// </summary>
        public static Task<UpdateResponse> UpdateAsync(
            this IRequestService requestService,
            string path,
            GraphObject values,
            bool patch = false,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return requestService.UpdateAsync(path, values, patch, flow, customOptions);
        }

        /// <summary>
        /// Joins the segments and reuses the string GetAsync, which rejects a null path.
        /// </summary>
        public static Task<GraphObject> GetAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return GetAsync(requestService, GraphPath.Build(path), attributes, options, flow, customOptions);
        }

        /// <summary>
        /// suppressAnyError defaults to true and is passed through to the service's TryGetAsync
        /// together with the joined path.
        /// </summary>
        public static Task<GraphObject> TryGetAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            bool suppressAnyError = true,
            IDictionary<string, StringValues> customOptions = default)
        {
            // The result type is fixed to GraphObject for the generic call.
            return requestService.TryGetAsync<GraphObject>(GraphPath.Build(path), attributes, options,
                flow, suppressAnyError, customOptions);
        }

        public static Task<GraphObject> TryGetAsync(
            this IRequestService requestService,
            string path,
            IEnumerable<string> attributes = default,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            bool suppressAnyError = true,
            IDictionary<string, StringValues> customOptions = default)
        {
            return requestService.TryGetAsync<GraphObject>(path, attributes, options,
                flow, suppressAnyError, customOptions);
        }

        /// <summary>
        /// Creates an entity at the given path; the created object comes back typed as GraphObject.
        /// </summary>
        public static Task<GraphObject> CreateAsync(
            this IRequestService requestService,
            string path,
            GraphObject entity,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return requestService.CreateAsync<GraphObject>(path, entity, flow, customOptions);
        }

        /// <summary>
        /// Joins the segments and delegates to the string CreateAsync.
        /// </summary>
        public static Task<GraphObject> CreateAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            GraphObject values,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return CreateAsync(requestService, GraphPath.Build(path), values, flow, customOptions);
        }

        /// <summary>
        /// Counts matches for the joined path with the given options; no null check is made here.
        /// </summary>
        public static Task<long> CountAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            IEnumerable<QueryOption> options = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return requestService.CountAsync(GraphPath.Build(path), options, flow, customOptions);
        }

        /// <summary>
        /// Fetches only the id attribute under ExecutionFlow.SystemPolicies and treats any non-null
        /// result as existing, so no full object is loaded.
        /// </summary>
        public static async Task<bool> ExistsAsync(this IRequestService requestService, IEnumerable<string> path)
        {
            var item = await TryGetAsync(requestService, path, new[] { "id" }, flow: ExecutionFlow.SystemPolicies);

            return item is not null;
        }

        /// <summary>
        /// Same check as the segment overload, for a path that is already joined.
        /// </summary>
        public static async Task<bool> ExistsAsync(this IRequestService requestService, string path)
        {
            var item = await TryGetAsync(requestService, path, new[] { "id" }, flow: ExecutionFlow.SystemPolicies);

            return item is not null;
        }

        /// <summary>
        /// Catches every exception from the delete, so false means the delete failed for any reason
        /// and callers cannot tell why.
        /// </summary>
        public static async Task<bool> TryDeleteAsync(this IRequestService requestService, string path)
        {
            try
            {
                // Always runs under ExecutionFlow.SystemPolicies with no custom options, whatever
                // the caller's own flow is.
                await requestService.DeleteAsync(path, ExecutionFlow.SystemPolicies, null);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the segment list for null before joining it.
        /// </summary>
        public static Task DeleteAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            EnsureArg.IsNotNull(path);

            return requestService.DeleteAsync(GraphPath.Build(path), flow, customOptions);
        }

        /// <summary>
        /// Joins the segments and forwards the action parameters unchanged; the result comes back
        /// untyped as object.
        /// </summary>
        public static Task<object> ExecuteActionAsync(
            this IRequestService requestService,
            IEnumerable<string> path,
            IDictionary<string, object> parameters,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return requestService.ExecuteActionAsync(GraphPath.Build(path), parameters, flow, customOptions);
        }

        /// <summary>
        /// Both sides are joined separately before the link call.
        /// </summary>
        public static Task LinkAsync(
            this IRequestService requestService,
            IEnumerable<string> leftPath,
            IEnumerable<string> rightPath,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return requestService.LinkAsync(GraphPath.Build(leftPath), GraphPath.Build(rightPath), flow, customOptions);
        }

        /// <summary>
        /// rightPath defaults to null and is still passed through GraphPath.Build before the unlink
        /// call.
        /// </summary>
        public static Task UnlinkAsync(
            this IRequestService requestService,
            IEnumerable<string> leftPath,
            IEnumerable<string> rightPath = default,
            ExecutionFlow flow = default,
            IDictionary<string, StringValues> customOptions = default)
        {
            return requestService.UnlinkAsync(GraphPath.Build(leftPath), GraphPath.Build(rightPath),
                flow, customOptions);
        }

        /// <summary>
        /// Looks up many ids by splitting them into batches of batchSize, turning each batch into
        /// one OR filter, and handing the batches to PartitionAsync with parallelismDegree.
        /// Example: ids a, b, c, d, e with batchSize 2 give batches [a,b], [c,d] and [e], so three
        /// searches are run and their results merged.
        /// </summary>
        public static async
            Task<IEnumerable<GraphObject>> ParallelSearchAsync(
                this IRequestService requestService,
                string path,
                IEnumerable<string> ids,
                int batchSize,
                int parallelismDegree,
                string idProperty = "id",
                IEnumerable<string> attributes = default,
                ExecutionFlow flow = default,
                IDictionary<string, StringValues> customOptions = default)
        {
            EnsureArg.IsNotNull(path);

            // Returns an empty sequence for null or empty ids without calling the service at all.
            if (ids is null || !ids.Any())
            {
                return Enumerable.Empty<GraphObject>();
            }

            // MoreLinq's Batch needs batchSize to be positive; the last batch holds whatever ids
            // remain.
            var searchResult = await ids.Batch(batchSize).PartitionAsync(parallelismDegree,
                chunk =>
                {
                    // Each id is escaped and quoted into an equality clause on idProperty, for
                    // example id eq 'a', and the clauses of one batch are combined with Filter.Or.
                    var filter = Filter.Or(chunk.Select(item =>
                        idProperty + " eq '" + UriHelper.EscapeValue(item) + "'"));

                    // Each batch uses SearchAllAsync, so every page of that batch's matches is
                    // read.
                    return requestService.SearchAllAsync(
                        path,
                        attributes,
                        new[]
                        {
                            new FilterOption(filter),
                        }, flow, customOptions);
                });

            // Flattens the per-batch lists into one list; ids with no match simply contribute
            // nothing.
            return searchResult.SelectMany(item => item).ToList();
        }

        /// <summary>
        /// Loads every existing name that starts with the template, then appends " (n)" until the
        /// candidate no longer matches any of them.
        /// </summary>
        public static async Task<string> GenerateUniqueNameAsync(
            this IRequestService requestService,
            string path,
            string nameTemplate)
        {
            // The template is escaped before being placed in the startswith filter, so it is
            // treated as a value inside the quotes.
            var filter = new FilterOption(
                $"startswith({PropName.Name}, '{UriHelper.EscapeValue(nameTemplate)}')");

            // Runs under ExecutionFlow.SystemPolicies and asks only for the name property.
            var items = await SearchAllAsync(
                requestService,
                path,
                new[] { PropName.Name },
                new[] { filter },
                ExecutionFlow.SystemPolicies);

            var existingFileNames = items.Select(item => item.GetName()).ToArray();

            var name = nameTemplate;
            // Starts at 2 because the bare template counts as the first name, so the first
            // suffixed candidate is "Report (2)".
            var counter = 2;

            // Comparison ignores case. Example: with existing "Report" and "report (2)", the
            // template "Report" is taken, then "Report (2)" also matches, so the result is "Report
            // (3)".
            while (existingFileNames.Any(item => item.Equals(name, System.StringComparison.OrdinalIgnoreCase)))
            {
                name = $"{nameTemplate} ({counter})";
                counter++;
            }

            return name;
        }
    }
}

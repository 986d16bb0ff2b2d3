/*
 * Exposes one asynchronous method per graph operation (create, read, search, count, update, link,
 * delete, actions, streams and batches). Each method follows the same sequence: build a typed
 * request through the request factory, attach a context derived from the current execution
 * context, hand the request to a dispatcher fetched from the dispatcher factory, then read the
 * result back from the same request object. Batch methods first create an empty parent
 * BatchRequest, add one nested request per input, dispatch the parent once, and detach the
 * children in a finally block. Results can be converted to a caller-chosen GraphObject subtype
 * using the injected schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using IExecutionContextService = Cyverex.ServiceManager.Service.Contracts.IExecutionContextService;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Provider
{
    /// <summary>
    /// Routes high-level calls through request objects and a dispatcher; it holds only injected
    /// collaborators and keeps no per-call state between operations.
    /// </summary>
    public class RequestService : IRequestService
    {
        /// <summary>
        /// Used only for the warning on batch items that lack an id and for the messages written by
        /// TryGetAsync.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// Passed to ToDerivedType whenever a result is converted to a typed GraphObject subclass.
        /// </summary>
        private readonly ISchema schema;

        /// <summary>
        /// Builds every request object that this class dispatches, including the parent batch
        /// requests.
        /// </summary>
        private readonly IRequestFactory requestFactory;

        /// <summary>
        /// Provides the current execution context, which GetContext turns into a per-request
        /// RequestContext.
        /// </summary>
        private readonly IExecutionContextService contextService;

        /// <summary>
        /// Resolved through GetDispatcher on every operation rather than once here.
        /// </summary>
        private readonly IFactory<IRequestDispatcher> requestDispatcher;

        public RequestService(
            IRequestFactory requestFactory,
            IExecutionContextService contextService,
            IFactory<IRequestDispatcher> internalDispatcher,
            ISchema schema,
            ILog logger)
        {
            // The parameter named internalDispatcher is stored as requestDispatcher.
            this.requestFactory = requestFactory;
            this.requestDispatcher = internalDispatcher;
            this.contextService = contextService;
            this.logger = logger;
            this.schema = schema;
        }

        public async Task<T> CreateAsync<T>(string path, GraphObject entity, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
            where T: GraphObject, new()
        {
            // Prepare.
            CreateRequest request = this.requestFactory.CreateCreationRequest(path, entity, false, flow, this.GetContext(customOptions));

            // Execute.
            await this.GetDispatcher().CreateAsync(request);
            // Any null along the chain (no response or no item) makes the method return null
            // rather than throw; a present item is converted to T through the schema.
            return request.GetResponse<CreateResponse>()?.Item?.ToDerivedType<T>(this.schema);
        }

        /// <summary>
        /// Unlike CreateAsync, this method does not let exceptions escape: a failure from building
        /// or dispatching the request is returned in the result.
        /// </summary>
        public async Task<RequestExecutionResult<CreateResponse>> TryCreateAsync(
            string path,
            GraphObject entity,
            ExecutionFlow flow = ExecutionFlow.Normal,
            IDictionary<string, StringValues> customOptions = null)
        {
            // Setup result.
            RequestExecutionResult<CreateResponse> result = new();

            try
            {
                // Create request.
                CreateRequest request = this.requestFactory.CreateCreationRequest(path, entity, false, flow, this.GetContext(customOptions));
                // The response object is taken from the request before dispatch, so Response is
                // set whenever request creation succeeded, even if the dispatch that follows
                // throws.
                result.Response = request.GetResponse();

                // Execute request.
                await this.GetDispatcher().CreateAsync(request);
            }
            catch (Exception ex)
            {
                // Catches every exception type, including ones thrown by the factory or by
                // GetContext, and stores it in Failure.
                result.Failure = ex;
            }

            return result;
        }

        /// <summary>
        /// Sends all entities in one batch and throws BatchFailedException, carrying the path, if
        /// the batch reports failure.
        /// </summary>
        public async Task<BatchResponse> BatchCreateAsync(
            string path,
            IEnumerable<GraphObject> values,
            ExecutionFlow flow = ExecutionFlow.Normal,
            IDictionary<string, StringValues> customOptions = null)
        {
            // Check.
            RequestContext context = this.GetContext(customOptions);

            // Batch from top.
            BatchRequest parent = this.requestFactory.CreateBatchRequest(
                Array.Empty<Request>(),
                false,
                ExecutionFlow.Normal,
                context);

            // Create children.
            foreach (GraphObject item in values)
            {
                // Prepare.
                CreateRequest request = this.requestFactory.CreateCreationRequest(path, item, true, flow, context);
                // Each child is created with true for the flag that CreateAsync passes as false,
                // and with the caller's flow, while the parent always uses ExecutionFlow.Normal.
                // All children share one context.
                parent.AddNestedRequest(request);
            }

            // Execute.
            try
            {
                // ExecuteBatchAsync dispatches the parent and converts a failed batch into an
                // exception.
                return await this.ExecuteBatchAsync(parent, path);
            }
            finally
            {
                // Children are detached after execution whether the batch succeeded or threw.
                parent.RemoveNestedRequests();
            }
        }

        /// <summary>
        /// Returns one BatchReadResponse per input item, in input order, each holding either the
        /// entities found or the nested error for that item.
        /// </summary>
        public async Task<List<BatchReadResponse>> BatchReadAsync(
            IEnumerable<BatchReadItem> items,
            ExecutionFlow flow = ExecutionFlow.Normal,
            IDictionary<string, StringValues> customOptions = null)
        {
            // Check.
            RequestContext context = this.GetContext(customOptions);

            // Batch from top.
            BatchRequest parent = this.requestFactory.CreateBatchRequest(
                Array.Empty<Request>(),
                false,
                ExecutionFlow.Normal,
                context);

            // Create children.
            foreach (var item in items)
            {
                // Single-valued items become get-object requests; all others become search
                // requests. The request type is tested again when reading the results back.
                if (item.SingleValued)
                {
                    parent.AddNestedRequest(this.requestFactory.CreateGetObjectRequest(
                        item.Path,
                        item.Props,
                        item.Options,
                        flow,
                        context));
                    // Skips the search request so that each item adds exactly one child.
                    continue;
                }

                parent.AddNestedRequest(this.requestFactory.CreateSearchRequest(
                    item.Path,
                    item.Props,
                    item.Options,
                    flow,
                    context));
            }

            // Responses are read from the nested requests inside the try, before the finally block
            // detaches them.
            try
            {
                // Execute api and build responses.
                List<BatchReadResponse> responses = new();
                // Every read is dispatched in one call on the parent, and the results are then
                // read back from the parent and its children.
                await this.GetDispatcher().BatchAsync(parent);
                var batchResponse = parent.GetResponse();
                // A failed batch is tolerated only when every reported error is NotFound. For
                // example, with three reads where two return 404, nothing is thrown: those two get
                // Failure set and the third gets its entities. A single 500 among them, or a null
                // Errors list, raises BatchFailedException with every non-null nested error.
                if (batchResponse.IsFailed)
                {
                    var failures = batchResponse.Errors;
                    // All() returns true for an empty error list, so an empty list does not cause
                    // a throw here.
                    if (failures == null || !failures.All(a => a.GetStatusCode() == System.Net.HttpStatusCode.NotFound))
                    {
                        throw new BatchFailedException(batchResponse
                            .NestedIds
                            .Select(item => batchResponse.GetNestedError(item))
                            .Where(item => item != null)
                            .ToArray());
                    }
                }
                // NestedRequests are walked in the order they were added, which matches the order
                // of the input items.
                foreach (var request in parent.NestedRequests)
                {
                    // Failure holds the nested error for this child, or null when it succeeded.
                    BatchReadResponse itemResponse = new()
                    {
                        Failure = batchResponse.GetNestedError(request.Id)
                    };

                    // Failed items keep Entities unset and go straight into the list.
                    if (itemResponse.Failure == null)
                    {
                        // Find response.
                        if (request is SearchRequest searchRequest)
                        {
                            // Search results read only the first page; NextLink lets the caller
                            // fetch further pages.
                            var reader = searchRequest?.GetResponse()?.GetOnePageReader();
                            itemResponse.Entities = await reader.ToListAsync();
                            itemResponse.NextLink = reader.GetNextLink();
                        }
                        else if (request is GetObjectRequest getRequest)
                        {
                            // A get that returns no item leaves Entities unset rather than holding
                            // an empty array.
                            var entity = getRequest?.GetResponse()?.Item;
                            if (entity != null)
                            {
                                itemResponse.Entities = new GraphObject[] { entity };
                            }
                        }
                    }

                    // Every nested request adds one response, including failed ones, so the output
                    // count equals the input count.
                    responses.Add(itemResponse);
                }

                return responses;
            }
            finally
            {
                // Detaches the children once the results have been collected or an exception has
                // been raised.
                parent.RemoveNestedRequests();
            }
        }

        /// <summary>
        /// Dispatches the batch directly rather than through ExecuteBatchAsync, so a failed batch
        /// is not turned into a BatchFailedException here and nothing is returned.
        /// </summary>
        public async Task BatchCreateNoResponseAsync(
            string path,
            IEnumerable<GraphObject> values,
            ExecutionFlow flow = ExecutionFlow.Normal,
            IDictionary<string, StringValues> customOptions = null)
        {
            // Batch from top.
            BatchRequest parent = this.requestFactory.CreateBatchRequest(
                Array.Empty<Request>(),
                true,
                ExecutionFlow.Normal);

            // Create children.
            foreach (GraphObject item in values)
            {
                // Prepare.
                CreateRequest request = this.requestFactory.CreateCreationRequest(path, item, true, flow, this.GetContext(customOptions));
                // Unlike BatchCreateAsync, GetContext is called once per item and the parent is
                // created with true and without a context argument.
                parent.AddNestedRequest(request);
            }

            // Execute.
            try
            {
                // Called directly on the dispatcher; the batch response is never inspected.
                await this.GetDispatcher().BatchAsync(parent);
            }
            finally
            {
                parent.RemoveNestedRequests();
            }
        }

        /// <summary>
        /// Converts entities into id and value pairs, then forwards to the BatchUpdateItem
        /// overload.
        /// </summary>
        public Task<BatchResponse> BatchUpdateAsync(
            string path,
            IEnumerable<GraphObject> values,
            bool patch = true,
            ExecutionFlow flow = ExecutionFlow.Normal,
            IDictionary<string, StringValues> customOptions = null)
        {
            // Get batch collection.
            List<BatchUpdateItem> collection = new();
            // For example, three items where one has an empty id produce two BatchUpdateItems and
            // one warning; the skipped item is not reported in the returned BatchResponse.
            foreach (GraphObject item in values)
            {
                // Extract id.
                string id = item.GetId();
                // An item without an id cannot form a target path, so it is logged and skipped
                // rather than failing the batch.
                if (string.IsNullOrEmpty(id))
                {
                    this.logger.Warn($"Batch update missing id. Path: {path} Item: {item}");
                    continue;
                }

                // Clone and remove id.
                GraphObject compress = item.Clone();
                // The id is removed from a clone, so the caller's object keeps its id; the id
                // travels in the path built for each child rather than in the body.
                compress.Remove(Schema.Contracts.Constants.PropName.Id);
                collection.Add(new BatchUpdateItem { Id = id, Values = compress });
            }

            return this.BatchUpdateAsync(path, collection, patch, flow, customOptions);
        }

        /// <summary>
        /// Each child targets path/id via GraphPath.Build and uses the no-response modify request,
        /// with patch controlling partial versus full update.
        /// </summary>
        public async Task<BatchResponse> BatchUpdateAsync(
            string path,
            IEnumerable<BatchUpdateItem> values,
            bool patch = true,
            ExecutionFlow flow = ExecutionFlow.Normal,
            IDictionary<string, StringValues> customOptions = null)
        {
            // Check.
            RequestContext context = this.GetContext(customOptions);

            // Batch from top.
            BatchRequest parent = this.requestFactory.CreateBatchRequest(
                Array.Empty<Request>(),
                false,
                ExecutionFlow.Normal,
                context);

            // Create children.
            foreach (var item in values)
            {
                // For an item with Id "42" and path "users", the child request addresses the path
                // GraphPath.Build produces from those two values.
                UpdateEntityRequest request = this.requestFactory.CreateModifyRequestNoResponse(
                    GraphPath.Build(path, item.Id),
                    item.Values,
                    patch,
                    flow,
                    context);

                // All children share the single context created above.
                parent.AddNestedRequest(request);
            }

            // Execute.
            try
            {
                // A failed batch raises BatchFailedException carrying the path and every non-null
                // nested error.
                return await this.ExecuteBatchAsync(parent, path);
            }
            finally
            {
                parent.RemoveNestedRequests();
            }
        }

        /// <summary>
        /// Builds one deletion child per id under the path and runs them as a single batch.
        /// </summary>
        public async Task<BatchResponse> BatchDeleteAsync(
            string path,
            IEnumerable<string> ids,
            ExecutionFlow flow = ExecutionFlow.Normal,
            IDictionary<string, StringValues> customOptions = null)
        {
            // Check.
            RequestContext context = this.GetContext(customOptions);

            // Batch from top.
            BatchRequest parent = this.requestFactory.CreateBatchRequest(
                Array.Empty<Request>(),
                false,
                ExecutionFlow.Normal,
                context);

            // Create children.
            foreach (string item in ids)
            {
                // Ids are not checked here, unlike BatchUpdateAsync, which skips items with empty
                // ids.
                DeleteRequest request = this.requestFactory.CreateDeletionRequest(GraphPath.Build(path, item), flow, context);
                parent.AddNestedRequest(request);
            }

            // Execute.
            try
            {
                // Throws on batch failure in the same way as the create and update batches.
                return await this.ExecuteBatchAsync(parent, path);
            }
            finally
            {
                // Children are detached after the batch completes or throws.
                parent.RemoveNestedRequests();
            }
        }

        /// <summary>
        /// Returns the dispatcher's task directly, so any exception surfaces when the caller awaits
        /// it.
        /// </summary>
        public Task DeleteAsync(string path, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Prepare and dispatch.
            DeleteRequest request = this.requestFactory.CreateDeletionRequest(path, flow, this.GetContext(customOptions));
            // No result is read back from the request.
            return this.GetDispatcher().DeleteAsync(request);
        }

        /// <summary>
        /// A null parameter dictionary is replaced with an empty one before the request is built.
        /// </summary>
        public async Task<object> ExecuteActionAsync(string path, IDictionary<string, object> parameters, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Prepare.
            ActionRequest request = this.requestFactory.CreateActionRequest(path, parameters ?? new Dictionary<string, object>(), flow, this.GetContext(customOptions));

            // Execute.
            await this.GetDispatcher().ExecuteAsync(request);
            // Returns null when the request has no response; otherwise returns the action's
            // untyped Result.
            return request.GetResponse()?.Result;
        }

        /// <summary>
        /// Returns the raw GraphObject without converting it to a schema type.
        /// </summary>
        public async Task<GraphObject> GetAsync(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Prepare.
            GetObjectRequest request = this.requestFactory.CreateGetObjectRequest(path, attributes, options, flow, this.GetContext(customOptions));

            // Execute.
            await this.GetDispatcher().GetAsync(request);
            // Unlike the generic overload, the response is not null-checked, so only a null Item
            // yields a null return.
            return request.GetResponse().Item;
        }

        /// <summary>
        /// Same request flow as the untyped GetAsync, but a present item is converted to T.
        /// </summary>
        public async Task<T> GetAsync<T>(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
            where T : GraphObject, new()
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Prepare.
            GetObjectRequest request = this.requestFactory.CreateGetObjectRequest(path, attributes, options, flow, this.GetContext(customOptions));

            // Execute.
            await this.GetDispatcher().GetAsync(request);
            // A null Item returns null rather than being converted.
            return request.GetResponse().Item?.ToDerivedType<T>(this.schema);
        }

        /// <summary>
        /// Turns lookup failures into a null result. NotFound is always swallowed at debug level.
        /// Other errors are logged as warnings and swallowed only when suppressAnyError is true.
        /// </summary>
        public async Task<T> TryGetAsync<T>(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Normal, bool suppressAnyError = true, IDictionary<string, StringValues> customOptions = null)
            where T : GraphObject, new()
        {
            T result;
            // Delegates to the untyped GetAsync, so the path null check and the request flow are
            // the same.
            try
            {
                GraphObject item = await this.GetAsync(path, attributes, options, flow, customOptions);
                result = item?.ToDerivedType<T>(this.schema);
            }
            catch (StatusCodeException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // The exception filter sends a 404 StatusCodeException here and never to the
                // general catch, so it returns null even when suppressAnyError is false.
                this.logger.Debug("Object not found: " + path + " : " + e.Message);
                result = null;
            }
            catch (Exception e)
            {
                // Warn.
                this.logger.Warn("Unable to retrieve object: " + path + " : " + e.Message);
                // Rethrowing with throw keeps the original stack trace.
                if (!suppressAnyError)
                {
                    throw;
                }

                result = null;
            }

            return result;
        }

        /// <summary>
        /// Returns the whole SearchResponse, so callers choose between its one-page reader and its
        /// all-pages reader.
        /// </summary>
        public async Task<SearchResponse> SearchAsync(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Prepare.
            SearchRequest request = this.requestFactory.CreateSearchRequest(path, attributes, options, flow, this.GetContext(customOptions));

            // Execute.
            await this.GetDispatcher().SearchAsync(request);
            return request.GetResponse();
        }

        /// <summary>
        /// Reads only the first page returned by the search and converts each entity to T.
        /// </summary>
        public async Task<List<T>> SearchPageAsync<T>(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
            where T : GraphObject, new()
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // The inner await runs the search and the outer await drains the one-page reader.
            return (await (await this.SearchAsync(path, attributes, options, flow, customOptions)).GetOnePageReader().ToListAsync())
                .Select(a => a.ToDerivedType<T>(this.schema))
                .ToList();
        }

        /// <summary>
        /// Unlike SearchPageAsync, there is no path null check here, although SearchAsync performs
        /// one itself.
        /// </summary>
        public async Task<List<T>> SearchAllAsync<T>(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
            where T : GraphObject, new()
        {
            // GetReader is used instead of the one-page reader, and int.MaxValue is passed to
            // ToListAsync, so the whole result set is read into memory.
            return (await (await this.SearchAsync(path, attributes, options, flow, customOptions)).GetReader().ToListAsync(int.MaxValue))
                .Select(a => a.ToDerivedType<T>(this.schema))
                .ToList();
        }

        /// <summary>
        /// Returns the first match converted to T, or null when the search finds nothing.
        /// </summary>
        public async Task<T> SearchFirstAsync<T>(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
            where T : GraphObject, new()
        {
            // TopOption(1) always comes first so that only one entity is requested.
            List<QueryOption> adjustedOptions = new()
            {
                new TopOption(1)
            };

            if (options != null)
            {
                // Any TopOption supplied by the caller is dropped so it cannot override the limit
                // of one. For example, Top(10) plus a filter becomes Top(1) plus that filter.
                adjustedOptions.AddRange(options.Where(item => item is not TopOption));
            }

            // Only the first page is read, and FirstOrDefaultAsync yields null when it is empty.
            GraphObject item = await (await this.SearchAsync(path, attributes, adjustedOptions, flow, customOptions)).GetOnePageReader().FirstOrDefaultAsync();
            return item?.ToDerivedType<T>(this.schema);
        }

        /// <summary>
        /// Returns the count reported by the count request.
        /// </summary>
        public async Task<long> CountAsync(string path, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Prepare.
            CountRequest request = this.requestFactory.CreateCountRequest(path, options, flow, this.GetContext(customOptions));

            // Execute.
            await this.GetDispatcher().CountAsync(request);
            // Returns 0 when there is no CountResponse or its Count is null, so "no response" and
            // "zero matches" look the same to the caller.
            return request.GetResponse<CountResponse>()?.Count ?? 0;
        }

        /// <summary>
        /// Returns the updated entity as T, read from the request's UpdatedEntity rather than from
        /// its response.
        /// </summary>
        public async Task<T> UpdateAsync<T>(string path, GraphObject values, bool patch = false, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
            where T : GraphObject, new()
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Prepare.
            UpdateEntityRequest request = this.requestFactory.CreateModifyRequest(path, values, patch, flow, this.GetContext(customOptions));

            // Execute.
            await this.GetDispatcher().ModifyAsync(request);
            // Returns null when the request exposes no updated entity.
            return request.UpdatedEntity?.ToDerivedType<T>(this.schema);
        }

        /// <summary>
        /// Same request as the generic overload, but returns the raw UpdateResponse.
        /// </summary>
        public async Task<UpdateResponse> UpdateAsync(string path, GraphObject values, bool patch = false, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Prepare.
            UpdateEntityRequest request = this.requestFactory.CreateModifyRequest(path, values, patch, flow, this.GetContext(customOptions));

            // Execute.
            await this.GetDispatcher().ModifyAsync(request);
            // The response is returned as is, with no conversion.
            return request.GetResponse();
        }

        /// <summary>
        /// Behaves like TryCreateAsync for updates, except that a null path still throws from
        /// EnsureArg before the try block.
        /// </summary>
        public async Task<RequestExecutionResult<UpdateResponse>> TryUpdateAsync(
            string path,
            GraphObject values,
            bool patch = false,
            ExecutionFlow flow = ExecutionFlow.Normal,
            IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Setup result.
            RequestExecutionResult<UpdateResponse> result = new();

            // Exceptions thrown inside this block are returned in the result, not rethrown.
            try
            {

                // Prepare.
                UpdateEntityRequest request = this.requestFactory.CreateModifyRequest(path, values, patch, flow, this.GetContext(customOptions));
                // Response is captured from the request before dispatch, as in TryCreateAsync.
                result.Response = request.GetResponse();

                // Execute.
                await this.GetDispatcher().ModifyAsync(request);
            }
            catch (Exception ex)
            {
                // Any exception from creating or dispatching the request ends up in Failure.
                result.Failure = ex;
            }

            return result;
        }

        /// <summary>
        /// Uses the no-response modify request, the same kind that the batch update uses for its
        /// children.
        /// </summary>
        public async Task UpdateNoResponseAsync(string path, GraphObject values, bool patch = false, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(path);

            // Prepare modify request.
            UpdateEntityRequest request = this.requestFactory.CreateModifyRequestNoResponse(path, values, patch, flow, this.GetContext(customOptions));

            // Execute.
            await this.GetDispatcher().ModifyAsync(request);
        }

        /// <summary>
        /// Both paths are required; the link request is dispatched as a modify operation.
        /// </summary>
        public Task LinkAsync(string leftPath, string rightPath, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(leftPath);
            // Validated because a link needs both ends.
            EnsureArg.IsNotNull(rightPath);

            // Build request, execute.
            ModifyRequest request = this.requestFactory.CreateLinkRequest(leftPath, rightPath, flow, this.GetContext(customOptions));
            // The task is returned without awaiting, so dispatch errors surface when the caller
            // awaits it.
            return this.GetDispatcher().ModifyAsync(request);
        }

        /// <summary>
        /// Only leftPath is required; rightPath may be null and is passed to the factory as is.
        /// </summary>
        public Task UnlinkAsync(string leftPath, string rightPath = null, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Checks.
            EnsureArg.IsNotNull(leftPath);

            // Build request, execute.
            ModifyRequest request = this.requestFactory.CreateUnlinkRequest(leftPath, rightPath, flow, this.GetContext(customOptions));
            // Unlinking is also dispatched as a modify operation.
            return this.GetDispatcher().ModifyAsync(request);
        }

        /// <summary>
        /// No null check is made on path here, unlike most single-entity methods.
        /// </summary>
        public async Task<MediaStream> GetStreamAsync(string path, bool readOnly, ExecutionFlow flow = ExecutionFlow.Normal, IDictionary<string, StringValues> customOptions = null)
        {
            // Prepare.
            GetEntityStreamRequest request = this.requestFactory.CreateStreamRequest(path, readOnly, flow, this.GetContext(customOptions));
            // The stream request is dispatched, then the stream is read from the same request
            // object.
            await this.GetDispatcher().GetStreamAsync(request);
            // The MediaStream from the response is returned to the caller, who receives the stream
            // itself.
            return request.GetResponse().Stream;
        }

        /// <summary>
        /// Shared by the create, update and delete batches: it dispatches the parent and either
        /// returns its BatchResponse or throws.
        /// </summary>
        private async Task<BatchResponse> ExecuteBatchAsync(BatchRequest batchRequest, string path = null)
        {
            await this.GetDispatcher().BatchAsync(batchRequest);

            var batchResponse = batchRequest.GetResponse();
            // Every non-null nested error is collected into one exception, so the caller sees all
            // failed children together.
            if (batchResponse.IsFailed)
            {
                var ex = batchResponse.NestedIds
                    .Select(item => batchResponse.GetNestedError(item))
                    .Where(item => item != null)
                    .ToArray();
                // When IsEmpty reports the path empty, the exception is built without a path;
                // otherwise the path is included.
                throw path.IsEmpty() ? new BatchFailedException(ex) : new BatchFailedException(path, ex);
            }

            return batchResponse;
        }

        /// <summary>
        /// Asks the factory on every call, so each operation uses whatever instance the factory
        /// supplies at that moment.
        /// </summary>
        private IRequestDispatcher GetDispatcher()
        {
            return this.requestDispatcher.GetInstance();
        }

        /// <summary>
        /// Built from the current execution context at call time, with customOptions passed through
        /// as given, including null.
        /// </summary>
        private RequestContext GetContext(IDictionary<string, StringValues> customOptions = null)
        {
            return this.contextService.Get().CreateServiceContext(customOptions);
        }
    }
}

/*
 * Runs create, read, search, count, update, delete, link and action operations on graph paths
 * outside the HTTP pipeline, sending each through the same authorization and dispatch steps. Each
 * core operation builds a RequestContext from the HTTP context accessor and the execution context.
 * It then asks the authorization policy about an HTTP method and path, builds a typed request
 * through the request factory, and hands that request to a dispatcher instance. The result is read
 * back off the request object. The string overloads, TryGetAsync and the search variants delegate
 * to these core methods, so they inherit the same checks.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using EnsureThat;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider
{
    public class ExternalRequestService : IExternalRequestService
    {
        private readonly ILog logger;

        private readonly IRequestFactory requestFactory;
        private readonly IFactory<IRequestDispatcher> requestDispatcher;
        private readonly IHttpContextAccessor contextAccessor;
        private readonly IExecutionContextService contextService;
        private readonly IAuthorizationPolicy authorizationPolicy;
        public ExternalRequestService(IRequestFactory requestFactory,
            IHttpContextAccessor contextAccessor,
            IExecutionContextService contextService,
            IFactory<IRequestDispatcher> internalDispatcher,
            IAuthorizationPolicy authorizationPolicy,
            ILog logger)
        {
            this.requestFactory = requestFactory;
            this.requestDispatcher = internalDispatcher;
            this.contextAccessor = contextAccessor;
            this.contextService = contextService;
            this.authorizationPolicy = authorizationPolicy;
            this.logger = logger;
        }

        /// <inheritdoc />
        public async Task<GraphObject> CreateAsync(IEnumerable<string> path, GraphObject values)
        {
            EnsureArg.IsNotNull(values);
            EnsureArg.IsNotNull(path);
            RequestContext context = GetContext();

            // The access check runs before the request is built, so a denied caller never reaches
            // the factory or the dispatcher.
            await CheckAccessAsync(HttpMethods.Post, path, context);

            CreateRequest request = this.requestFactory.CreateCreationRequest(GraphPath.Build(path), values, requestContext: context);
            await GetDispatcher().CreateAsync(request);
            // The created object is read from the request's response, and null is returned if no
            // CreateResponse is attached.
            return request.GetResponse<CreateResponse>()?.Item;
        }

        /// <inheritdoc />
        public async Task<GraphObject> CreateAsync(string path, GraphObject entity)
        {
            EnsureArg.IsNotNull(entity);
            EnsureArg.IsNotNull(path);

            // Wraps the single path as a one-segment sequence so it goes through the same checks
            // and path building as the main overload.
            return await CreateAsync(new[] { path }, entity);
        }

        /// <inheritdoc />
        public async Task<BatchResponse> BatchCreateAsync(string path, IEnumerable<GraphObject> values)
        {
            RequestContext context = GetContext();

            // One access check covers the whole batch, and the string path goes to the string
            // overload of CheckAccessAsync as it is, without GraphPath.Build.
            await CheckAccessAsync(HttpMethods.Post, path, context);

            var batchRequest = this.requestFactory.CreateBatchRequest(new List<Request>(), false, requestContext: context);

            // Each value becomes its own creation request on the same path and context, nested
            // into the batch in input order.
            foreach (GraphObject value in values)
            {
                var request = this.requestFactory.CreateCreationRequest(path, value, requestContext: context);
                batchRequest.AddNestedRequest(request);
            }

            await GetDispatcher().BatchAsync(batchRequest);
            BatchResponse response = batchRequest.GetResponse();

            // On failure, only nested requests that have an error contribute, and their errors are
            // thrown together. For example, three items where only the second fails yield a
            // BatchFailedException holding one error.
            if (response.IsFailed)
            {
                var exceptions = response
                    .NestedIds
                    .Select(item => response.GetNestedError(item))
                    .Where(item => item != null)
                    .ToArray();
                throw new BatchFailedException(path, exceptions);
            }

            return response;
        }

        /// <inheritdoc />
        public async Task DeleteAsync(IEnumerable<string> path)
        {
            EnsureArg.IsNotNull(path);
            RequestContext context = GetContext();
            await CheckAccessAsync(HttpMethods.Delete, path, context);
            DeleteRequest request = this.requestFactory.CreateDeletionRequest(GraphPath.Build(path), requestContext: context);
            await GetDispatcher().DeleteAsync(request);
        }

        /// <inheritdoc />
        public async Task<object> ExecuteActionAsync(IEnumerable<string> path, 
            IDictionary<string, object> parameters, 
            IDictionary<string, StringValues> customOptions)
        {
            EnsureArg.IsNotNull(path);
            // Only this operation forwards caller-supplied custom options into the context.
            RequestContext context = GetContext(customOptions);
            await CheckAccessAsync(HttpMethods.Post, path, context);
            // A null parameter dictionary is replaced by an empty one, so the factory always
            // receives a dictionary.
            ActionRequest request = this.requestFactory.CreateActionRequest(GraphPath.Build(path), parameters ?? new Dictionary<string, object>(), requestContext: context);
            await GetDispatcher().ExecuteAsync(request);
            // The action result comes from the response's Result, and null is returned when there
            // is no response.
            return request.GetResponse()?.Result;
        }

        /// <inheritdoc />
        public async Task<GraphObject> GetAsync(
            IEnumerable<string> path, IEnumerable<string> attributes = null, 
            IEnumerable<QueryOption> options = null)
        {
            EnsureArg.IsNotNull(path);
            RequestContext context = GetContext();

            await CheckAccessAsync(HttpMethods.Get, path, context);

            GetObjectRequest request = this.requestFactory.CreateGetObjectRequest(GraphPath.Build(path), attributes, options, requestContext: context);
            await GetDispatcher().GetAsync(request);
            EntityRequestResponse response = request.GetResponse();
            return response.Item;
        }

        public Task<GraphObject> GetAsync(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null)
        {
            return GetAsync(new[] { path }, attributes, options);
        }
        
        /// <inheritdoc />
        public async Task<GraphObject> TryGetAsync(
            IEnumerable<string> path, IEnumerable<string> attributes = null, 
            IEnumerable<QueryOption> options = null, bool suppressAnyError = true)
        {
            GraphObject result;
            try
            {
                result = await this.GetAsync(path, attributes, options);
            }
            catch (Exception e)
            {
                // Every failure is logged at info level before deciding whether to rethrow.
                this.logger.Info($"Unable to retrieve object: {string.Join(" ,", path)} : {e.Message}");
                // With suppressAnyError true, every exception becomes a null result. With false,
                // only NotFoundException is swallowed, and any other exception is rethrown with
                // its original stack.
                if (!suppressAnyError && !(e is NotFoundException))
                    throw;
                result = null;
            }

            return result;
        }

        /// <inheritdoc />
        public async Task<SearchResponse> SearchAsync(
            IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null)
        {
            EnsureArg.IsNotNull(path);
            RequestContext context = GetContext();
            
            await CheckAccessAsync(HttpMethods.Get, path, context);

            SearchRequest request = this.requestFactory.CreateSearchRequest(GraphPath.Build(path), attributes, options, requestContext: context);
            await GetDispatcher().SearchAsync(request);
            SearchResponse response = request.GetResponse();
            return response;
        }

        /// <inheritdoc />
        public async Task<List<GraphObject>> SearchAllAsync(IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null)
        {
            EnsureArg.IsNotNull(path);
            var response = await this.SearchAsync(path, attributes, options);
            // Passes int.MaxValue as the limit to ToListAsync on the response's reader, whereas
            // SearchPageAsync uses the one-page reader with no limit argument.
            return await response.GetReader().ToListAsync(int.MaxValue);
        }

        /// <inheritdoc />
        public async Task<List<GraphObject>> SearchPageAsync(IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null)
        {
            EnsureArg.IsNotNull(path);
            var response = await this.SearchAsync(path, attributes, options);
            return await response.GetOnePageReader().ToListAsync();
        }

        /// <inheritdoc />
        public async Task<GraphObject> SearchFirstAsync(IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null)
        {
            EnsureArg.IsNotNull(path);

            // TopOption(1) is placed first and any caller TopOption is dropped, so the limit of
            // one always applies. For example, options of Top(50) plus a filter become Top(1) plus
            // that filter.
            var queryOptions = new List<QueryOption>(new[] { new TopOption(1) });
            if (options != null)
                queryOptions.AddRange(options.Where(item => !(item is TopOption)));

            var response = await this.SearchAsync(path, attributes, queryOptions);
            return await response.GetOnePageReader().FirstOrDefaultAsync();
        }

        /// <inheritdoc />
        public Task<GraphObject> SearchFirstAsync(string path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null)
        {
            return this.SearchFirstAsync(new[] { path }, attributes, options);
        }

        /// <inheritdoc />
        public async Task<long> CountAsync(IEnumerable<string> path, IEnumerable<QueryOption> options = null)
        {
            EnsureArg.IsNotNull(path);

            RequestContext context = GetContext();
            await CheckAccessAsync(HttpMethods.Get, path, context);

            CountRequest request = this.requestFactory.CreateCountRequest(GraphPath.Build(path), options, requestContext: context);
            await GetDispatcher().CountAsync(request);
            // A missing CountResponse yields 0 rather than null or an exception.
            return request.GetResponse<CountResponse>()?.Count ?? 0L;
        }

        /// <inheritdoc />
        public async Task<GraphObject> UpdateAsync(IEnumerable<string> path, GraphObject values, bool patch = false)
        {
            EnsureArg.IsNotNull(path);
            RequestContext context = GetContext();
            // The check always uses PATCH whether patch is true or false, and the patch flag only
            // reaches the request factory.
            await CheckAccessAsync(HttpMethods.Patch, path, context);
            UpdateEntityRequest request = this.requestFactory.CreateModifyRequest(GraphPath.Build(path),
                values,
                patch, requestContext: context);
            await GetDispatcher().ModifyAsync(request);
            return request.UpdatedEntity;
        }

        /// <inheritdoc />
        public async Task LinkAsync(IEnumerable<string> leftPath, IEnumerable<string> rightPath)
        {
            EnsureArg.IsNotNull(leftPath);
            EnsureArg.IsNotNull(rightPath);

            RequestContext context = GetContext();
            // Only the left path is checked for access, with POST, and the right path is used only
            // to build the link request.
            await CheckAccessAsync(HttpMethods.Post, leftPath, context);
            ModifyRequest request = this.requestFactory.CreateLinkRequest(GraphPath.Build(leftPath), GraphPath.Build(rightPath), requestContext: context);
            await GetDispatcher().ModifyAsync(request);
        }

        /// <inheritdoc />
        public async Task UnlinkAsync(IEnumerable<string> leftPath, IEnumerable<string> rightPath = null)
        {
            EnsureArg.IsNotNull(leftPath);
            RequestContext context = GetContext();
            // Unlinking is checked as DELETE on the left path only, and rightPath, which defaults
            // to null, is passed to GraphPath.Build without a null check.
            await CheckAccessAsync(HttpMethods.Delete, leftPath, context);
            ModifyRequest request = this.requestFactory.CreateUnlinkRequest(GraphPath.Build(leftPath), GraphPath.Build(rightPath), requestContext: context);
            await GetDispatcher().ModifyAsync(request);
        }

        /// <summary>
        /// Gets the dispatcher.
        /// </summary>
        private IRequestDispatcher GetDispatcher()
        {
            // The factory is asked on every operation, so whether callers share a dispatcher
            // instance depends on the factory.
            return this.requestDispatcher.GetInstance();
        }

        /// <summary>
        /// Checks the access.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="path">The path.</param>
        /// <param name="context">The context.</param>
        private async Task CheckAccessAsync(string method, IEnumerable<string> path, RequestContext context)
        {
            // Joins the segments with GraphPath.Build, so authorization sees the same path string
            // the request is built from.
            await CheckAccessAsync(method, GraphPath.Build(path), context);
        }

        /// <summary>
        /// Checks the access.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="path">The path.</param>
        /// <param name="context">The context.</param>
        private async Task CheckAccessAsync(string method, string path, RequestContext context)
        {
            var request = new HttpRequestData()
            {
                Method = method,
                Path = path
            };

            // The policy's boolean result is discarded, so a denial stops the calling operation
            // only when it surfaces as an exception.
            await this.authorizationPolicy.CheckAccessAsync(request, context);
        }

        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <param name="customOptions">The custom options.</param>
        private RequestContext GetContext(IDictionary<string, StringValues> customOptions = null)
        {
            // Combines the current execution context with the HTTP context accessor, and
            // customOptions is null for every caller except ExecuteActionAsync.
            return this.contextAccessor.CreateExternalContext(this.contextService.Get(), customOptions);
        }
    }
}

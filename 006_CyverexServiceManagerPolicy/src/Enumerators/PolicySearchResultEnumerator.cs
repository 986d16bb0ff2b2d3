/*
 * Wraps another graph enumerator so that each search result goes through the policy engine's
 * post-get flow, just as a single entity read would. Paging, links, Current and page handlers are
 * all passed straight to the inner enumerator. For each item, MoveNextAsync builds a
 * GetEntityRequest from the search request's query options, context, flow and policy data,
 * attaches the item as its result and calls PostGetAsync. With a multi-target path, it first
 * points the shared QueryOptions.Path at the item's own path and restores the original afterwards,
 * so the search request is changed during every step.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Policy.Enumerators
{
    internal class PolicySearchResultEnumerator : IGraphEnumerator
    {
        private readonly IPolicyEngine policyEngine;
        private readonly IQueryFactory queryFactory;
        private readonly IGraphEnumerator innerEnumerator;
        /// <summary>
        /// Not thread safe!
        /// </summary>
        private readonly SearchRequest searchRequest;
        private readonly IRequestPath basePath;
        private readonly IPerfCounterService perfCounterService;

        internal PolicySearchResultEnumerator(
            IPolicyEngine policyEngine,
            IQueryFactory queryFactory,
            SearchRequest request,
            IGraphEnumerator innerEnumerator,
            IPerfCounterService perfCounterService)
        {
            this.policyEngine = policyEngine;
            this.innerEnumerator = innerEnumerator;
            this.searchRequest = request;
            this.queryFactory = queryFactory;
            // The path as it stood at construction. It is written back after every item so that
            // later items and paging always start from the search's own path.
            this.basePath = this.searchRequest.QueryOptions.Path;
            this.perfCounterService = perfCounterService;
        }
        /// <summary>
        /// These members add no behaviour and return whatever the inner enumerator returns.
        /// </summary>
        public bool LastPage => this.innerEnumerator.LastPage;
        public GraphObject Current => this.innerEnumerator.Current;

        public IEnumerable<PageHandler> PageHandlers => this.innerEnumerator?.PageHandlers;

        public string GetNextLink() => this.innerEnumerator.GetNextLink();

        public string GetDeltaLink() => this.innerEnumerator.GetDeltaLink();

        public Task NextPageAsync() => this.innerEnumerator.NextPageAsync();

        /// <summary>
        /// Returns the inner enumerator's result. When the inner enumerator is exhausted, false is
        /// returned before any policy call or path change.
        /// </summary>
        public async Task<bool> MoveNextAsync()
        {
            var result = await this.innerEnumerator.MoveNextAsync();
            if (!result)
            {
                return false;
            }

            try
            {
                // Cancellation is checked once per item. If it throws, the finally block below
                // still restores the path before the exception leaves.
                this.searchRequest.CancellationToken.ThrowIfCancellationRequested();

                var resultObject = this.innerEnumerator.Current;

                // Only multi-target searches need a per-item path. A single-target path is already
                // the item's path, so the get request uses it as it is.
                if (this.basePath.IsMultiTarget)
                {
                    // optimize single instance requests
                    // Create a get object request and trigger general get policy flow
                    var path = resultObject.GetObjectPath();

                    if (string.IsNullOrEmpty(path))
                    {
                        // optimization for HAL results where no path is available
                        var @ref = resultObject.GetId();

                        if (!string.IsNullOrEmpty(@ref))
                        {
                            // Results without their own path, but with an id, get a path made by
                            // joining the base path text with that id.
                            path = GraphPath.Build(this.basePath.ToString(true), @ref);
                        }
                    }

                    if (string.IsNullOrEmpty(path))
                    {
                        // An item with no usable path is returned without running post-get
                        // policies.
                        return true;
                    }

                    var resultPath = this.queryFactory.CreatePath(path);

                    // A path that still resolves to several targets cannot stand for one item, so
                    // the item is returned without running post-get policies.
                    if (resultPath.IsMultiTarget)
                    {
                        return true;
                    }

                    // Setting the path here means the GetEntityRequest built next from the same
                    // QueryOptions targets this single item.
                    this.searchRequest.QueryOptions.Path = resultPath;

                }

                GetEntityRequest getRequest = new GetEntityRequest(this.searchRequest.QueryOptions);
                this.searchRequest.CopyPolicyData(getRequest);
                getRequest.Context = this.searchRequest.Context;
                getRequest.Flow = this.searchRequest.Flow;

                // The current item becomes the get request's result, so post-get policies act on
                // the object the caller will read from Current.
                getRequest.SetResult(resultObject);

                // ParentRequest links the get request to the originating search while PostGetAsync
                // runs. The inner finally clears the link whether the call succeeds or throws.
                getRequest.ParentRequest = this.searchRequest;

                try
                {
                    await this.policyEngine.PostGetAsync(getRequest);
                }
                finally
                {
                    getRequest.ParentRequest = null;
                    getRequest = null;
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early returns of true and any
                // exception, so QueryOptions.Path never keeps an item path between steps.
                this.searchRequest.QueryOptions.Path = this.basePath;
            }

            return result;
        }

        public void Reset() => this.innerEnumerator.Reset();

        public void SetPageReadHandler(PageHandler handler) => this.innerEnumerator.SetPageReadHandler(handler);

        public void RemovePageReadHandler(PageHandler handler) => this.innerEnumerator.RemovePageReadHandler(handler);
    }
}

/*
 * Reads objects for several URLs by sending one batch request up front and then handing out each
 * URL's results on demand. InitAsync must run first: it builds a search request for each
 * multi-target path and a get-object request for every other path, sends them all in one batch,
 * and records one state per URL at that URL's index. The read methods then take results from the
 * batch response or issue follow-up searches that use the server's next link. A failure captured
 * for a URL is rethrown each time that URL is read.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Collections;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Provider.Reader
{
    public class BatchReader : IBatchReader
    {
        private readonly ILog logger;
        private readonly int pageSize;
        private readonly string filter;
        private readonly string[] urls;
        private readonly string[] props;
        private readonly string[] expand;
        private readonly IRequestFactory requestFactory;
        private readonly IRequestDispatcher requestDispatcher;
        private readonly IQueryFactory queryFactory;
        private readonly ExecutionFlow flow;
        private readonly ITimeWatcher timeWatcher = TimeWatcher.Create();

        public TimeSpan OverallElapsed => timeWatcher.TotalElapsed;

        /// <summary>
        /// One entry per URL, in the same order as urls, so a URL's index selects its state; it
        /// stays empty until InitAsync has run, and the read methods throw while it is empty.
        /// </summary>
        private readonly List<NestedState> states = new List<NestedState>();

        /// <summary>
        /// Only stores settings; no request is made until InitAsync. pageSize becomes the top
        /// option for paged searches, and filter is applied only to multi-target URLs.
        /// </summary>
        public BatchReader(
            IRequestFactory requestFactory, 
            IRequestDispatcher requestDispatcher, 
            IQueryFactory queryFactory, 
            ILog logger, 
            string[] urls, 
            string[] props, 
            string filter, 
            int pageSize = 500, 
            ExecutionFlow flow = ExecutionFlow.SkipLockedVersion, 
            string[] expand = null)
        {
            this.urls = urls;
            this.props = props;
            this.flow = flow;
            this.logger = logger;
            this.pageSize = pageSize;
            this.filter = filter;
            this.expand = expand;

            this.requestDispatcher = requestDispatcher;
            this.requestFactory = requestFactory;
            this.queryFactory = queryFactory;
        }

        public async Task InitAsync() =>
            await ExecuteBatchAsync();

        /// <summary>
        /// Returns everything for one URL, or an empty result when the index is out of range or the
        /// URL is already finished. A search state flagged as single by ExecuteBatchAsync is read
        /// whole from the batch response. Otherwise ReadNextAsync is called until the state
        /// finishes or a page comes back empty.
        /// </summary>
        public async Task<IEnumerable<GraphObject>> ReadAllAsync(int urlIndex)
        {
            if (!this.states.Any())
            {
                throw new BadRequestException(Errors.Provider_BatchNotInitialized);
            }

            var state = GetUrlState(urlIndex);

            if (state == null || state.Finished)
            {
                return Array.Empty<GraphObject>();
            }

            if (state.IsSingleRequest)
            {
                return await ReadAllItemsAsync(state);
            }

            var result = new List<GraphObject>();

            while (!state.Finished)
            {
                var chunk = await ReadNextAsync(urlIndex);
                if (chunk == null || !chunk.Any())
                {
                    break;
                }

                result.AddRange(chunk);
            }

            return result;
        }

        /// <summary>
        /// Returns one page for the URL. Unlike ReadAllAsync, an uninitialized reader throws
        /// ArgumentException here.
        /// </summary>
        public async Task<IEnumerable<GraphObject>> ReadNextAsync(int urlIndex)
        {
            if (!this.states.Any())
            {
                throw new ArgumentException(Errors.Provider_BatchNotInitialized);
            }

            var state = GetUrlState(urlIndex);

            if (state == null || state.Finished)
            {
                return Array.Empty<GraphObject>();
            }

            // A get request yields its one item a single time; marking the state finished first
            // makes later calls return empty.
            if (state.IsGetRequest)
            {
                state.Finished = true;

                var singleRequest = state.Request as GetObjectRequest;
                return new[] { singleRequest.GetResponse().Item };
            }

            var response = await GetNextResponseAsync(state);

            var reader = response.GetOnePageReader();
            var items = await reader.ToListAsync();
            if (!items.Any())
            {
                state.Finished = true;
            }
            else
            {
                // The next link from this page decides whether reading continues; without one,
                // this page is the last.
                state.NextLink = reader.GetNextLink();
                if (state.NextLink == null)
                {
                    state.Finished = true;
                }
            }

            // Skip counts items returned so far, and a nonzero value tells GetNextResponseAsync
            // that the batch response has already been used; for example, a first page of 500
            // items leaves Skip at 500.
            state.Skip += items.Count;

            return items;
        }

        /// <summary>
        /// An index beyond the known states counts as finished, including before InitAsync. Unlike
        /// the reads, this does not rethrow a stored failure.
        /// </summary>
        public bool IsFinished(int urlIndex)
        {
            if (this.states.Count <= urlIndex)
            {
                return true;
            }

            return this.states[urlIndex].Finished;
        }

        /// <summary>
        /// Marks the state finished before reading, then drains the batch response's reader with no
        /// practical item limit.
        /// </summary>
        private async Task<IList<GraphObject>> ReadAllItemsAsync(NestedState state)
        {
            state.Finished = true;

            var request = state.Request as SearchRequest;
            var items = await request.GetResponse().GetReader().ToListAsync(int.MaxValue);

            return items;
        }

        /// <summary>
        /// With Skip at 0, the first page is already in the batch response, so no call is made.
        /// Otherwise a new search on the same path is built, either from the next link, which
        /// carries its own paging, or from top, skip and the filter.
        /// </summary>
        private async Task<SearchResponse> GetNextResponseAsync(NestedState state)
        {
            if (state.Skip == 0)
            {
                var request = state.Request as SearchRequest;
                return request.GetResponse();
            }

            var path = state.Request.Path.ToString();

            SearchRequest nextRequest;

            if (state.NextLink == null)
            {
                var options = new List<QueryOption>
                {
                    new TopOption(this.pageSize),
                    new SkipOption(state.Skip)
                };

                if (!string.IsNullOrEmpty(this.filter))
                {
                    options.Add(new FilterOption(this.filter));
                }

                nextRequest = requestFactory.CreateSearchRequest(
                    path,
                    this.props,
                    options,
                    flow);
            }
            else
            {
                /* NextLink contains everything, we don't need pagination query options */
                nextRequest = requestFactory.CreateSearchRequest(
                    path + state.NextLink,
                    this.props,
                    null,
                    flow);
            }

            logger.Debug("Batch reading " + path);

            // The dispatcher fills in the request's response, which is read back right after.
            await this.requestDispatcher.SearchAsync(nextRequest);
            return nextRequest.GetResponse();
        }

        /// <summary>
        /// Returns null for an index out of range, which callers treat as nothing left to read. A
        /// stored failure is thrown here, so every read of a failed URL throws again.
        /// </summary>
        private NestedState GetUrlState(int urlIndex)
        {
            var state = this.states.Count > urlIndex ? this.states[urlIndex] : null;

            if (state != null && state.Failure != null)
            {
                throw state.Failure;
            }

            return state;
        }

        private async Task ExecuteBatchAsync()
        {
            var request = requestFactory.CreateBatchRequest(new List<Request>(), false);

            foreach(var url in this.urls)
            {
                // An exception while building one URL's request, for example from CreatePath,
                // becomes a finished, failed state. This keeps the state indexes aligned with urls
                // and lets the other URLs still be sent.
                try
                {
                    ReadRequest nestedRequest = null;

                    var options = new List<QueryOption>();

                    if (expand != null)
                    {
                        options.Add(new ExpandOption(this.expand));
                    }

                    var path = queryFactory.CreatePath(url);
                    // Multi-target paths get a paged search with top and the filter. Single
                    // targets get a get-object request that ignores the filter. Expand applies to
                    // both.
                    if (path.IsMultiTarget)
                    {
                        options.Add(new TopOption(this.pageSize));
                        if (!string.IsNullOrEmpty(this.filter))
                        {
                            options.Add(new FilterOption(filter));
                        }

                        nestedRequest = requestFactory.CreateSearchRequest(
                            url,
                            this.props,
                            options,
                            this.flow);
                    }
                    else
                    {
                        nestedRequest = requestFactory.CreateGetObjectRequest(
                            url,
                            this.props,
                            options,
                            this.flow);
                    }

                    request.AddNestedRequest(nestedRequest);

                    states.Add(new NestedState { Request = nestedRequest });
                }
                catch (Exception e)
                {
                    states.Add(new NestedState { Failure = e, Finished = true });
                }
            }

            await this.requestDispatcher.BatchAsync(request);
            var response = request.GetResponse();
            // Only states that have a request can have a nested result. A failed one is finished
            // and keeps its error for GetUrlState, and a not-found status is not logged.
            foreach(var nestedState in this.states)
            {
                if (nestedState.Request != null)
                {
                    if (response.IsNestedFailed(nestedState.Request.Id))
                    {
                        nestedState.Finished = true;
                        nestedState.Failure = response.GetNestedError(nestedState.Request.Id);

                        if (!(nestedState.Failure is StatusCodeException scode && scode.StatusCode == HttpStatusCode.NotFound))
                        {
                            logger.Info("Request " + nestedState.Request.Path.ToString() + " failed: " + nestedState.Failure.Message);
                        }
                    }

                    // Every search state, failed or not, is flagged, so ReadAllAsync reads it
                    // whole from the batch response rather than page by page.
                    if (!nestedState.IsGetRequest)
                    {
                        nestedState.IsSingleRequest = true;
                    }
                }
            }
        }

        /// <summary>
        /// Per-URL cursor: the request sent in the batch, how many items were returned, the
        /// server's next link, and any captured failure.
        /// </summary>
        private class NestedState
        {
            public bool Finished { get; set; }
            public int Skip { get; set; }
            public string NextLink { get; set; }
            public ReadRequest Request { get; set; }
            public bool IsGetRequest => Request is GetObjectRequest;
            public bool IsSingleRequest { get; set; }

            public Exception Failure { get; set; }
        }
    }
}

/*
 * Pages through the results of a Graph query and turns each returned JSON object into a
 * GraphObject of the configured base type. MoveNextAsync drives the cursor: on its first call it
 * loads a page through NextPageAsync, which reads via ReadNextPageAsync and then hands the page to
 * every registered page handler. The first request goes to the initial URL with the query options.
 * Any later request follows the stored next link as an absolute URL. The next link, delta link and
 * additional data of the latest response stay readable, and Reset returns the enumerator to its
 * unread state.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Exchange
{
    internal class SearchResultEnumerator : IGraphEnumerator
    {
        private readonly IGraphClient graphClient;
        private readonly List<QueryOption> options;
        private readonly string initialUrl;
        private readonly string baseObjectType;
        private readonly IJsonGraphConverter converter;
        private readonly IDictionary<string, StringValues> headers;
        private readonly CancellationToken cancellationToken;
        private GraphObject[]? currentPage = default;
        /// <summary>
        /// -2 marks that no page has been requested yet. ReadNextPageAsync sets the index to -1, so
        /// the first increment in MoveNextAsync lands on index 0.
        /// </summary>
        private int currentIndex = -2;
        internal SearchResultEnumerator(IGraphClient graphClient, IJsonGraphConverter converter, IEnumerable<QueryOption> options, IDictionary<string, StringValues> headers, string baseObjectType, string url, CancellationToken cancellationToken)
        {
            this.graphClient = graphClient;
            this.options = options.ToList();
            this.initialUrl = url;
            this.baseObjectType = baseObjectType;
            this.converter = converter;
            this.headers = headers;
            this.cancellationToken = cancellationToken;
        }
        public GraphObject Current { get; private set; }

        public void Reset()
        {
            currentPage = default;
            NextLink = DeltaLink = default;
            // Clearing the links and restoring -2 makes the next MoveNextAsync request the initial
            // URL again.
            currentIndex = -2;
        }

        internal string NextLink { get; private set; }
        internal string DeltaLink { get; private set; }
        public long? Count => default;
        public IDictionary<string, object> AdditionalData { get; private set; }

        /// <summary>
        /// This is true once a response arrives without a next link, and also before any page is
        /// read, because NextLink starts null.
        /// </summary>
        public bool LastPage => NextLink == default;

        public bool IsNextLinkSupported => true;

        public async Task NextPageAsync()
        {
            currentPage = await ReadNextPageAsync();
            // Page handlers see each page before its items are enumerated.
            foreach (var handler in pageHandlers.ToArray())
            {
                // Iterating a copy lets a handler add or remove handlers without breaking the
                // loop. A null page is passed on as an empty array.
                await handler(currentPage ?? Array.Empty<GraphObject>(), this);
            }
        }

        private readonly List<PageHandler> pageHandlers = new();

        public IEnumerable<PageHandler> PageHandlers => pageHandlers;

        public void SetPageReadHandler(PageHandler handler)
        {
            // Duplicates are ignored, so a handler registered twice still runs only once per page.
            if (!pageHandlers.Contains(handler))
            {
                pageHandlers.Add(handler);
            }
        }

        public void RemovePageReadHandler(PageHandler handler) => pageHandlers.Remove(handler);

        public IEnumerable<GraphObject> GetCurrentPage() => currentPage;
        public string? GetNextLink()
        {
            if (NextLink != default)
            {
                // Only the query part of the link is returned, not its host or path.
                var uriBuilder = new UriBuilder(NextLink);
                return uriBuilder.Query;
            }
            return default;
        }

        public string? GetDeltaLink()
        {
            if (DeltaLink != default)
            {
                var uriBuilder = new UriBuilder(DeltaLink);
                return uriBuilder.Query;
            }
            return default;
        }

        public async Task<bool> MoveNextAsync()
        {
            // Only the unread state triggers a load. After that, the index just advances within
            // the page already held.
            if (currentIndex == -2)
            {
                await NextPageAsync();
            }
            currentIndex++;
            // For example, a three-item page yields true for indexes 0, 1 and 2, then false at 3.
            var result = !(currentIndex >= currentPage.Length || currentIndex < 0);
            if (result)
            {
                Current = currentPage[currentIndex];
            }
            return result;
        }

        public void Dispose()
        {
        }

        protected virtual async Task<GraphObject[]> ReadNextPageAsync()
        {
            GraphSearchResponse<JObject>? result = default;
            if (currentIndex == -2)
            {
                // Only this first request carries the query options. Follow-up requests send the
                // absolute next link with the headers alone.
                result = await graphClient.GetEntitiesAsync<JObject>(initialUrl, options, headers, cancellationToken);
            }
            else if (NextLink != default)
            {
                result = await graphClient.GetEntitiesAbsoluteAsync<JObject>(NextLink, headers, cancellationToken);
            }

            // If neither branch ran, result is null. Both links and AdditionalData then become
            // null, and an empty page is returned.
            NextLink = result?.ODataNextLink;
            DeltaLink = result?.ODataDeltaLink;
            AdditionalData = (Dictionary<string, object>)result?.AdditionalData!;
            currentIndex = -1;

            return result?.Values is null ? Array.Empty<GraphObject>() : result?.Values.Select(item => ToGraphObject(item)).ToArray()!;
        }

        private GraphObject ToGraphObject(JObject item) => converter.ToGraphObject(item, baseObjectType);
    }
}

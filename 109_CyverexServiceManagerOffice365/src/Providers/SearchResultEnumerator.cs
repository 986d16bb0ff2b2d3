/*
 * Pages through Graph search results and turns each raw JSON entity into a GraphObject for one
 * system. The first page comes either from a GET on the initial URL with query options, or from a
 * response the caller already fetched. Later pages follow the response's next link. currentIndex
 * records the state: -2 means no page has been read, -1 means a page was just loaded, and values
 * from 0 up are positions in currentPage. NextLink and DeltaLink are refreshed with every page
 * read, and LastPage is derived from NextLink.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Providers
{
    internal class SearchResultEnumerator : GraphEnumerator
    {
        private readonly IGraphClient graphClient;
        private readonly List<QueryOption> options;
        private readonly IDictionary<string, StringValues> headers;
        private readonly string initialUrl;
        private readonly string systemId;
        private readonly string baseObjectType;
        private readonly IEntityTranslator translator;
        private readonly CancellationToken cancellationToken;
        private readonly GraphSearchResponse<JObject> initialResponse;

        private GraphObject[] currentPage;
        private int currentIndex;

        internal SearchResultEnumerator(
            string systemId,
            IGraphClient graphClient,
            IEntityTranslator translator,
            IEnumerable<QueryOption> options,
            IDictionary<string, StringValues> headers,
            string baseObjectType,
            string url,
            CancellationToken cancellationToken)
        {
            this.systemId = systemId;
            this.graphClient = graphClient;
            this.options = options.ToList();
            this.headers = headers;
            this.initialUrl = url;
            this.baseObjectType = baseObjectType;
            this.cancellationToken = cancellationToken;
            this.translator = translator;
            this.currentIndex = -2;
        }

        /// <summary>
        /// This constructor starts from a response that was already fetched, so options and
        /// initialUrl stay null. ReadPageAsync never needs them while initialResponse is set.
        /// </summary>
        internal SearchResultEnumerator(
          string systemId,
          IGraphClient graphClient,
          IEntityTranslator translator,
          string baseObjectType,
          GraphSearchResponse<JObject> initialResponse,
          CancellationToken cancellationToken)
        {
            this.systemId = systemId;
            this.graphClient = graphClient;
            this.baseObjectType = baseObjectType;
            this.translator = translator;
            this.cancellationToken = cancellationToken;
            this.initialResponse = initialResponse;
            this.currentIndex = -2;
        }

        /// <summary>
        /// Once currentIndex is back to -2, the next read reuses initialResponse if there is one,
        /// and otherwise requests initialUrl again.
        /// </summary>
        public override void Reset()
        {
            this.currentPage = null;
            this.NextLink = this.DeltaLink = null;
            this.currentIndex = -2;
        }

        internal string NextLink { get; private set; }
        internal string DeltaLink { get; private set; }
        public IDictionary<string, object> AdditionalData { get; private set; }

        public override bool LastPage => this.NextLink == null;

        protected override async Task<IEnumerable<GraphObject>> ReadPageAsync()
        {
            // The first read (-2) uses the initial response or the initial request. Any later read
            // follows NextLink. When NextLink is null no request is made, and the response stays
            // null.
            var response = this.currentIndex != -2 ?
                (this.NextLink == null ? null : await this.graphClient.GetEntitiesAbsoluteAsync<JObject>(this.NextLink, this.headers, this.cancellationToken))
                : (this.initialResponse ?? await this.graphClient.GetEntitiesAsync<JObject>(this.initialUrl, this.options, this.headers, this.cancellationToken));

            // A null response clears both links. LastPage then becomes true and the page comes
            // back empty.
            this.NextLink = response?.ODataNextLink;
            this.DeltaLink = response?.ODataDeltaLink;
            this.AdditionalData = response?.AdditionalData;
            this.currentPage = response?.Values == null ? System.Array.Empty<GraphObject>() : response.Values.Select(item =>
                    this.translator.FromNativeEntity(this.systemId, item, this.baseObjectType)).ToArray();
            this.currentIndex = -1;

            return this.currentPage;
        }

        public override string GetNextLink()
        {
            if (this.NextLink != null)
            {
                var uri = new System.UriBuilder(this.NextLink);
                // Only the query part of the link is returned, and UriBuilder includes its leading
                // "?".
                return uri.Query;
            }
            return null;
        }

        public override string GetDeltaLink()
        {
            if (this.DeltaLink != null)
            {
                var uri = new System.UriBuilder(this.DeltaLink);
                return uri.Query;
            }
            return null;
        }

        public override async Task<bool> MoveNextAsync()
        {
            // Only the very first call loads a page here, by awaiting the base class's
            // NextPageAsync to fill currentPage.
            if (this.currentIndex == -2)
            {
                await base.NextPageAsync();
            }
            this.currentIndex++;
            // With a two-item page the index goes -1, then 0 (true), then 1 (true), then 2
            // (false). After that it keeps rising and keeps returning false until a new page
            // resets it.
            bool result = this.currentPage.Length > this.currentIndex && this.currentIndex >= 0;
            if (result)
            {
                this.Current = this.currentPage[this.currentIndex];
            }
            return result;
        }
    }
}

/*
 * Pages through entity collections from a Graph GET and hands them out one GraphObject at a time,
 * each converted to the configured base object type. The first read sends the initial URL with the
 * query options and headers, and later reads follow the absolute next link with headers only. Each
 * read replaces the buffered page, the next and delta links and the additional data. currentIndex
 * tracks state, with -2 meaning not started and -1 meaning a page was just loaded, and derived
 * classes can swap the buffered page through UpdatePage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Office365.Exchange
{
    internal class ExchangeGraphEnumerator : GraphEnumerator
    {
        private readonly IGraphClient graphClient;
        private readonly List<QueryOption> options;
        private readonly string initialUrl;
        private readonly string baseObjectType;
        private readonly IJsonGraphConverter converter;
        private readonly IDictionary<string, StringValues> headers;
        private GraphObject[] currentPage;
        private int currentIndex;

        protected readonly CancellationToken cancellationToken;

        #region Constructors

        internal ExchangeGraphEnumerator(IGraphClient graphClient, IJsonGraphConverter converter, IEnumerable<QueryOption> options, IDictionary<string, StringValues> headers, string baseObjectType, string url, CancellationToken cancellationToken)
        {
            this.graphClient = graphClient;
            // Copied to a list once, so a lazily built sequence is enumerated only here.
            this.options = options.ToList();
            this.initialUrl = url;
            this.baseObjectType = baseObjectType;
            this.converter = converter;
            this.headers = headers;
            this.cancellationToken = cancellationToken;

            // Not-started marker, read by both MoveNextAsync and ReadPageAsync.
            this.currentIndex = -2;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Back to the not-started state, so the next read starts from the initial URL again.
        /// </summary>
        public override void Reset()
        {
            this.currentPage = null;
            this.NextLink = this.DeltaLink = null;
            this.currentIndex = -2;
        }

        #endregion

        #region Properties

        internal string NextLink { get; private set; }

        internal string DeltaLink { get; private set; }

        public IDictionary<string, object> AdditionalData { get; private set; }

        /// <summary>
        /// Also true before the first read, because NextLink starts out null.
        /// </summary>
        public override bool LastPage => this.NextLink == null;

        /// <summary>
        /// Returns only the query of the next link, with its leading "?", or null on the last page.
        /// </summary>
        public override string GetNextLink()
        {
            if (this.NextLink != null)
            {
                var builder = new UriBuilder(this.NextLink);
                return builder.Query;
            }

            return null;
        }

        public override string GetDeltaLink()
        {
            if (this.DeltaLink != null)
            {
                var builder = new UriBuilder(this.DeltaLink);
                return builder.Query;
            }

            return null;
        }

        /// <summary>
        /// Loads a page only while not started, and afterwards walks the buffer. For example, with
        /// a page of 3, indices 0 to 2 return true and index 3 returns false.
        /// </summary>
        public override async Task<bool> MoveNextAsync()
        {
            if (this.currentIndex == -2)
            {
                await this.NextPageAsync();
            }

            this.currentIndex++;
            var hasNext = this.currentPage.Length > this.currentIndex && this.currentIndex >= 0;
            if (hasNext)
            {
                this.Current = this.currentPage[this.currentIndex];
            }

            return hasNext;
        }

        protected override async Task<IEnumerable<GraphObject>> ReadPageAsync()
        {
            GraphSearchResponse<JObject> response = null;
            if (this.currentIndex == -2)
            {
                response = await this.graphClient.GetEntitiesAsync<JObject>(this.initialUrl, this.options, this.headers, this.cancellationToken);
            }
            else if (this.NextLink != null)
            {
                // The query options are not sent again here; the next link is used exactly as
                // returned.
                response = await this.graphClient.GetEntitiesAbsoluteAsync<JObject>(this.NextLink, this.headers, this.cancellationToken);
            }

            this.NextLink = response?.ODataNextLink;
            this.DeltaLink = response?.ODataDeltaLink;
            this.AdditionalData = (Dictionary<string, object>)response?.AdditionalData;
            // Set to -1 so that the next increment in MoveNextAsync reads index 0.
            this.currentIndex = -1;
            // A missing response or missing Values gives an empty array rather than null, so
            // MoveNextAsync can always read Length.
            this.currentPage = response?.Values == null ? Array.Empty<GraphObject>() : response?.Values?.Select(item => this.converter.ToGraphObject(item, this.baseObjectType)).ToArray();
            return this.currentPage;
        }

        /// <summary>
        /// Replaces the buffered page without touching currentIndex, so the enumeration continues
        /// at the same position in the new array.
        /// </summary>
        protected void UpdatePage(GraphObject[] page)
        {
            this.currentPage = page;
        }

        private GraphObject Map(JObject item)
        {
            return this.converter.ToGraphObject(item, this.baseObjectType);
        }

        #endregion
    }
}

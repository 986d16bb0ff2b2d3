/*
 * Pages through the JSON results of a Graph action call and hands them out one GraphObject at a
 * time. The first read posts to the initial URL with the stored parameters and headers, and later
 * reads follow the absolute next link. Each read replaces the buffered page, the next and delta
 * links and the additional data. A page made of one item with a "_clixml" property is deserialized
 * as shell output, and any other page is converted item by item. currentIndex also holds the
 * state: -2 means nothing has been read yet, and -1 means a page was just loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Office365.Exchange
{
    internal class CommandResultEnumerator : GraphEnumerator
    {
        private readonly IGraphClient graphClient;
        private readonly string initialUrl;
        private readonly IShellSerializer shellSerializer;
        private readonly IJsonGraphConverter converter;
        private readonly IDictionary<string, StringValues> headers;
        private readonly IDictionary<string, object> parameters;
        private readonly CancellationToken cancellationToken;
        private GraphObject[] currentPage;
        private int currentIndex;


        #region Constructors

        internal CommandResultEnumerator(IGraphClient graphClient, IShellSerializer shellSerializer, IJsonGraphConverter converter, IDictionary<string, object> parameters, IDictionary<string, StringValues> headers, string url, CancellationToken cancellationToken)
        {
            this.graphClient = graphClient;
            this.shellSerializer = shellSerializer;
            this.converter = converter;
            this.initialUrl = url;
            this.parameters = parameters;
            this.headers = headers;
            this.cancellationToken = cancellationToken;

            // -2 marks the enumerator as not started, so the first MoveNextAsync loads a page and
            // the first ReadPageAsync calls the initial URL rather than the next link.
            this.currentIndex = -2;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns to the not-started state, so the next MoveNextAsync reads from the initial URL
        /// again.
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
        /// Also true before any page is read, because NextLink starts out null.
        /// </summary>
        public override bool LastPage => this.NextLink == null;

        /// <summary>
        /// Returns just the query part of the next link, including its leading "?"; for example, a
        /// next link ending in "?$skiptoken=abc" gives "?$skiptoken=abc". Returns null when there
        /// is no next page.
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
        /// Loads a page only while not started, and after that walks the buffered page. Example:
        /// after loading 3 items, the index goes 0, 1 and 2 (true), then 3 (false).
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
            // With neither a first read nor a next link, response stays null, and the state below
            // clears to an empty last page with no links.
            if (this.currentIndex == -2)
            {
                response = await this.graphClient.CallActionAsync<ExoGraphSearchResponse<JObject>>(this.initialUrl, this.parameters, this.headers, this.cancellationToken);
            }
            else if (this.NextLink != null)
            {
                response = await this.graphClient.CallActionAbsoluteAsync<ExoGraphSearchResponse<JObject>>(this.NextLink, this.parameters, this.headers, this.cancellationToken);
            }

            this.NextLink = response?.ODataNextLink;
            this.DeltaLink = response?.ODataDeltaLink;
            this.AdditionalData = (Dictionary<string, object>)response?.AdditionalData;
            // Set to -1 so that the next increment in MoveNextAsync lands on index 0.
            this.currentIndex = -1;

            this.currentPage = Array.Empty<GraphObject>();
            if (response != null)
            {
                var hasValues = response.Values?.Any();
                if (hasValues == true)
                {
                    // The shell path is taken only when the page has exactly one item and that
                    // item carries "_clixml"; two such items go through the converter instead. If
                    // deserialization yields nothing, the page stays empty.
                    if (response.Values.Length == 1 && (response.Values.FirstOrDefault()?.TryGetValue("_clixml", out var outputs) ?? false)
                        && outputs is JToken outputsValue)
                    {
                        var shellObjects = this.shellSerializer.Deserialize(outputsValue.ToString());
                        if (shellObjects?.Any() == true)
                        {
                            this.currentPage = shellObjects?.Select(a => a.ToGraph()).ToArray();
                        }
                    }
                    else
                    {
                        this.currentPage = response?.Values?.Select(item => this.converter.ToGraphObject(item, "cyverex.graph.entity")).ToArray();
                    }
                }
            }

            return this.currentPage;
        }

        /// <summary>
        /// Converts one JSON item using the same entity type name that ReadPageAsync uses.
        /// </summary>
        private GraphObject Map(JObject item)
        {
            return this.converter.ToGraphObject(item, "cyverex.graph.entity");
        }

        #endregion
    }
}

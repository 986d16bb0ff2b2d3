using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Search request
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Requests.ReadRequest" />
    public class SearchRequest : ReadRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SearchRequest"/> class.
        /// </summary>
        /// <param name="options">The OData query options.</param>
        public SearchRequest(IQueryOptions options) : base(options)
        {
            // The response exists from construction, so SetResult and the page-handler methods
            // have a target before any result is set.
            Response = new SearchResponse();
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public override RequestType Type => RequestType.Search;

        /// <summary>
        /// Sets the result.
        /// </summary>
        /// <param name="items">Items.</param>
        public void SetResult(IGraphEnumerator? items) => GetResponse().SetResult(items);

        /// <summary>
        /// Sets an empty result.
        /// </summary>
        public void SetEmptyResult() => SetResult(null);

        /// <summary>
        /// Gets the response.
        /// </summary>
        public SearchResponse? GetResponse() => GetResponse<SearchResponse>();

        /// <summary>
        /// Sets the page read handler.
        /// </summary>
        /// <param name="handler">The handler.</param>
        public void SetPageReadHandler(PageHandler? handler) =>
            GetResponse()?.Items?.SetPageReadHandler(handler);

        /// <summary>
        /// Removes the page read handler.
        /// </summary>
        /// <param name="handler">The handler.</param>
        public void RemovePageReadHandler(PageHandler? handler) =>
            GetResponse()?.Items?.RemovePageReadHandler(handler);
    }
}

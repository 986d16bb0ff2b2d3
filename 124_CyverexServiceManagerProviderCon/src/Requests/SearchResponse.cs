using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Microsoft.OData;
using Microsoft.OData.Edm;
using System.Linq;
using System.Net.Http.Headers;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Search response
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Requests.Response" />
    public class SearchResponse : Response
    {
        /// <summary>
        /// Null means no result yet. Items then substitutes an empty enumerator, so readers never
        /// see null.
        /// </summary>
        private IGraphEnumerator? searchResult;

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public override RequestType Type => RequestType.Search;

        /// <summary>
        /// Gets the items.
        /// </summary>
        public IGraphEnumerator Items => searchResult ??= new EmptySearchResultsEnumerator();

        /// <summary>
        /// Sets the result.
        /// </summary>
        /// <param name="result">The result.</param>
        public void SetResult(IGraphEnumerator? result)
        {
            // Setting the same enumerator again is a no-op, so handlers are not registered on it a
            // second time.
            if (result == searchResult) return;
            if (result is not null)
            {
                // Page handlers registered on the previous result move to the new one, so handlers
                // added before the result arrived still fire.
                var searchHandlers = searchResult?.PageHandlers;
                if (searchHandlers?.Any() == true)
                    foreach (var handler in searchHandlers)
                        result.SetPageReadHandler(handler);
            }
            else if (searchResult is EmptySearchResultsEnumerator)
                return;

            // A null result is stored only over a real enumerator. Over the empty placeholder, the
            // earlier return keeps that placeholder.
            searchResult = result;
        }

        /// <summary>
        /// Gets the one page reader.
        /// </summary>
        public IOnePageSearchResultReader GetOnePageReader() =>
            new OnePageSearchResultReader(Items);

        /// <summary>
        /// Gets the reader.
        /// </summary>
        public ISearchResultReader GetReader() =>
            new SearchResultReader(Items);
    }
}

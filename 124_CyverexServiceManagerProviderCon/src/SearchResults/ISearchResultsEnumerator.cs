using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults
{
    /// <summary>
    /// Enumerates search results one item at a time while exposing paging state, so callers can
    /// fetch further pages or hand out next and delta links.
    /// </summary>
    public interface ISearchResultsEnumerator<T> : IDisposable
    {
        T Current { get; }

        void Reset();

        /// <summary>Whether we have reached the last page.</summary>
        bool LastPage { get; }

        /// <summary>
        /// Gets the next page link.
        /// </summary>
        /// <returns>The link for the next page.</returns>
        string GetNextLink();

        /// <summary>
        /// Gets the delta link.
        /// </summary>
        /// <returns>The link to retrieve a delta.</returns>
        string GetDeltaLink();

        /// <summary>
        /// Flag if the enumerator supports next links.
        /// </summary>
        bool IsNextLinkSupported { get; }

        /// <summary>
        /// This is the count of the total number of items. Used to pre-allocate collections etc.
        /// </summary>
        long? Count { get; }

        /// <summary>
        /// Returns false once the current page is drained; callers then check LastPage and call
        /// NextPageAsync to continue.
        /// </summary>
        Task<bool> MoveNextAsync();

        /// <summary>
        /// Called if the enumerator has been drained and we need to consider getting the next page.
        /// </summary>
        Task NextPageAsync();

        /// <summary>
        /// A page full of items as received from a request to the provider.
        /// </summary>
        /// <returns>Array or Enumerable of items.</returns>
        IEnumerable<GraphObject> GetCurrentPage();

        /// <summary>
        /// Defaults to an empty immutable dictionary, so implementers need not override it and
        /// callers never get null.
        /// </summary>
        IDictionary<string, object> AdditionalData => ImmutableDictionary<string, object>.Empty;
    }
}

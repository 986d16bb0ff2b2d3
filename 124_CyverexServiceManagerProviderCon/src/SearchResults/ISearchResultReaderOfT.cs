using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults
{
    /// <summary>
    /// Reads a whole search result set, exposing only the next link and total count alongside the
    /// items.
    /// </summary>
    public interface ISearchResultReader<T>
    {
        string GetNextLink();

        /// <summary>
        /// Null when the total count is not known.
        /// </summary>
        long? Count { get; }

        /// <summary>
        /// This method will drain the enumerator into a list. This method should only be used when
        /// you know the search results are bound be of a set size. This method does not take into
        /// consideration any changes to the search results that may have occurred after the
        /// enumerator was created.
        /// </summary>
        /// <returns>Returns a collection of all search results</returns>
        Task<List<T>> ToListAsync();
    }
}

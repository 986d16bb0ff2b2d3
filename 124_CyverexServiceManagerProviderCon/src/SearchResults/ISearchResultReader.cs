using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults
{
    /// <summary>
    /// Interface for a multiple collection of results received from the service.
    /// </summary>
    public interface ISearchResultReader
    {
        /// <summary>
        /// Returns the next link for the next set of results (results adhere to initial page size). Null if no more results..
        /// </summary>
        /// <returns>The next link URL</returns>
        string GetNextLink();

        /// <summary>
        /// Serializes the entire collection and returns a list of objects.
        /// </summary>
        /// <returns>A list of objects</returns>
        Task<List<GraphObject>> ToListAsync(int maxResultSize = Int32.MaxValue);

        /// <summary>
        /// Calls the process delegate for each object in turn. Returning false from the delegate
        /// stops the iteration.
        /// </summary>
        Task ForEachAsync(Func<GraphObject, bool> process);
    }
}

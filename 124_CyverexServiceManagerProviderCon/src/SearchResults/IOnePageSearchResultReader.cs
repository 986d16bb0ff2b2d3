using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults
{
    /// <summary>
    /// Interface for a collection of results received from the service.
    /// </summary>
    public interface IOnePageSearchResultReader
    {
        /// <summary>
        /// Returns the next link for the next set of results (results adhere to initial page size). Null if no more results.
        /// </summary>
        /// <returns>The next link URL</returns>
        string GetNextLink();

        /// <summary>
        /// Returns the delta link for the next set of results (results adhere to initial page size). Null if no more results.
        /// </summary>
        /// <returns>The delta link URL</returns>
        string GetDeltaLink();

        /// <summary>
        /// Serializes the entire collection and returns a list of models of the same type.
        /// </summary>
        /// <returns>A list of validated objects</returns>
        Task<List<GraphObject>> ToListAsync();

        /// <summary>
        /// Returns the first object of the results, or null when there are none.
        /// </summary>
        Task<GraphObject> FirstOrDefaultAsync();
    }
}

using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.Reader
{
    /// <summary>
    /// Reads a query result one page at a time.
    /// </summary>
    public interface IPageReader
    {
        /// <summary>
        /// Read the next page from the server.
        /// </summary>
        /// <returns>A list of objects</returns>
        Task<IList<GraphObject>> ReadNextAsync();

        /// <summary>
        /// Gets the delta link returned by the server, if any.
        /// </summary>
        string DeltaLink { get; }

        /// <summary>
        /// Gets a value indicating whether the last page has been read.
        /// </summary>
        bool Finished { get; }

        /// <summary>
        /// Gets or sets the query options applied to every page request.
        /// </summary>
        public IEnumerable<QueryOption> DefaultOptions { get; set; }
    }
}

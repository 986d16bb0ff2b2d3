using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults
{
    /// <summary>
    /// Supports passing in external code to periodically recieve the results from running a query in pages.  Code is simlar to IPageReader, but allows us to get pages in parallel.
    /// </summary>
    /// <param name="page">Request one page at a time.</param>
    /// <param name="enumerator">The IGraphEnumerator which holds state about paging and future requests</param>
    public delegate Task PageHandler(IEnumerable<GraphObject> page, IGraphEnumerator enumerator);
}

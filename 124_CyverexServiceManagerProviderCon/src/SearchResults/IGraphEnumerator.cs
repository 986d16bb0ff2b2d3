/*
 * Contract for asynchronous paged reading of GraphObject results, with next and delta links and
 * page handlers that NextPageAsync notifies.
 */
using System.Collections.Immutable;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults;

public interface IGraphEnumerator
{
    /// <summary>
    /// Defaults to an empty ImmutableDictionary, whose IDictionary mutators throw
    /// NotSupportedException.
    /// </summary>
    public IDictionary<string, object> AdditionalData => ImmutableDictionary<string, object>.Empty;
    GraphObject Current { get; }
    void Reset();
    bool LastPage { get; }
    string GetNextLink();
    string GetDeltaLink();
    Task<bool> MoveNextAsync();
    Task NextPageAsync();
    void SetPageReadHandler(PageHandler handler);
    void RemovePageReadHandler(PageHandler handler);
    IEnumerable<PageHandler> PageHandlers { get; }
}

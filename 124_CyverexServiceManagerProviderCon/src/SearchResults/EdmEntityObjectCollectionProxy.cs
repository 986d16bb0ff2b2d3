using Microsoft.AspNet.OData;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults;

/// <summary>
/// Shape of a paged OData result: next link, optional total count and the entity values.
/// </summary>
public class EdmEntityObjectCollectionProxy
{
    /// <summary>
    /// Gets or sets the link to retrieve the next page of results, if paging was used.
    /// </summary>
    public string NextLink { get; set; }

    /// <summary>
    /// Gets or sets the total count of results, if requested.
    /// </summary>
    public long? Count { get; set; }

    /// <summary>
    /// Gets or sets the collection of search results.
    /// </summary>
    public IEnumerable<IEdmEntityObject> Values { get; set; }
}

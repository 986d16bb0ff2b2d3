using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Link lookup against links stored in the database, for links that are not held on the parent
/// entity itself.
/// </summary>
public interface IExternalLinks
{
    /// <summary>
    /// Lookup a set of links staying in DB by query.
    /// </summary>
    /// <param name="parent">The owner of the links.</param>
    /// <param name="linkPropInfo">Link lookup configuration</param>
    /// <param name="linkedItems">Items to be checked.</param>
    Task<IEnumerable<GraphObject>> LookupAsync(ILazyEntity parent, LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> linkedItems);

    /// <summary>
    /// Get set of deleted links.
    /// </summary>
    /// <param name="parent">The owner of the links.</param>
    /// <param name="linkPropInfo">Link lookup configuration</param>
    /// <param name="linkedItems">Items to be checked.</param>
    Task<IEnumerable<CachedLinkItem>> GetDeletedAsync(ILazyEntity parent, LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> linkedItems);
}

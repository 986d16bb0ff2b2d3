/*
 * Contract for entities reached through external links: allocating, fetching and cleaning them up,
 * and translating stored objects.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IExternalLinkService
{
    Task<GraphObject> AllocateEntityAsync(IRequestPath rightPath);
    Task<GraphObject> GetEntityAsync(IRequestPath rightPath);
    Task<GraphObject> TryGetEntityAsync(IRequestPath rightPath);
    Task CleanupAsync(GraphObject externalEntity);
    GraphObject Translate(GraphObject stored);
    bool IsExternalSchema(IEntitySchema schema);
    /// <summary>
    /// It also tells whether a schema or a request path is external.
    /// </summary>
    bool IsExternalLink(IRequestPath leftPath);
    /// <summary>
    /// Lists the property names that external entities require.
    /// </summary>
    IEnumerable<string> GetMandatoryProps();
}

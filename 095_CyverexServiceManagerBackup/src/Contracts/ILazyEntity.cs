using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Object that provides lazy evaluation at query execution. 
/// </summary>
public interface ILazyEntity
{
    /// <summary>
    /// Gets an existing entity, null if not found. 
    /// </summary>
    Task<GraphObject> GetAsync();

    /// <summary>
    /// Tries to get an entity, the value will not be cached. 
    /// </summary>
    Task<GraphObject> TryGetAsync();
}

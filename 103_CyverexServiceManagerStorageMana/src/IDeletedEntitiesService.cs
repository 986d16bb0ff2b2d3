using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management;

/// <summary>
/// Stores deleted items in the graph model store and purges them later.
/// </summary>
public interface IDeletedEntitiesService
{
    /// <summary>
    /// Saves the deleted item.
    /// </summary>
    /// <param name="deletedEntity">The expected entity in which we get after deleting a given item from their respective service </param>
    /// <returns></returns>
    Task<GraphObject> SaveDeletedItemsAsync(GraphObject deletedEntity);
    /// <summary>
    /// Purges the deleted items which are stored in graph model store.
    /// </summary>
    /// <param name="id">The expected deleted item id or empty for performing bulk delete.</param>
    ///  <remarks>
    ///  when called in contexts when wanting to purge a bulk delete of deleted items in the system, the id should be empty or omitted</remarks>.
    /// <returns></returns>
    Task PurgeDeletedItemsAsync(string id);
}

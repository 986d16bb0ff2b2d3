using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup;

/// <summary>
/// Restores object by reversing historical changes. 
/// </summary>
public interface IRestorer
{
    /// <summary>
    /// Restore the entity state via exploring appropriate restoration path. 
    /// Restoration process attempts to restore until the specified date time is reached. 
    /// If restore process succeed an entity is left with its state saved in dateTime.
    /// </summary>
    Task RestoreAsync(EntityPair entity, DateTime dateTime, RestoreContext restoreCtx);

    /// <summary>
    /// Restore the entity state via exploring appropriate restoration path. 
    /// If restore process succeed an entity is left with its last state saved.
    /// </summary>
    Task RestoreAsync(EntityPair entity, RestoreContext restoreCtx);

    /// <summary>
    /// Apply given historical record changes to the entity. 
    /// </summary>
    Task RestoreRecordAsync(EntityPair entity, GraphObject record, RestoreContext restoreCtx);

    /// <summary>
    /// Restore the live object in accordance with request. 
    /// </summary>
    Task RestoreAsync(RestoreRequest request, GraphObject liveObject, RestoreContext restoreCtx, bool undelete = false);

    /// <summary>
    /// Prepares restore request. 
    /// </summary>
    Task<RestoreRequest> PrepareRestoreAsync(GraphObject storedObject, DateTime dateTime, RestoreContext restoreCtx, IEnumerable<GraphObject> extraRecords = null);
}

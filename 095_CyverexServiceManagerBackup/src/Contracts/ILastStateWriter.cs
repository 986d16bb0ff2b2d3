using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Stores objects values in the LastState table. 
/// </summary>
public interface ILastStateWriter
{
    /// <summary>
    /// Saving entities in the LastState storage. 
    /// </summary>
    Task<IEnumerable<LastStateWriteResult>> SaveEntitiesAsync(IEnumerable<GraphObject> entities, EntitySetState state, bool incremental, bool reportChanges, IBackupCounters counters, CancellationToken token);

    /// <summary>
    /// Updating entities in the LastState storage. 
    /// </summary>
    Task<IEnumerable<LastStateWriteResult>> UpdateEntitiesAsync(IEnumerable<GraphObject> entities, EntitySetState state, bool incremental, bool reportChanges, bool skipDeleted, CancellationToken token, IBackupCounters counters = default, string correlationId = default);

    /// <summary>
    /// Applies properties backed by complementary entity sets, e.g. replicaSyncTime. 
    /// </summary>
    Task<IEnumerable<LastStateWriteResult>> SupplementaryUpdateAsync(IEnumerable<GraphObject> entities, EntitySetState state, bool reportChanges, CancellationToken token, IBackupCounters counters = default);

    /// <summary>
    /// Applies ensure create flag within entities.
    /// </summary>
    Task<IEnumerable<LastStateWriteResult>> EnsureCreatedAsync(IEnumerable<GraphObject> entities, EntitySetState state, bool reportChanges, IBackupCounters counters, CancellationToken token);

    /// <summary>
    /// Marks entity as deleted in last state.
    /// </summary>
    Task<LastStateWriteResult> MarkDeletedAsync(string lastStateId, EntitySetState setState, IBackupCounters counters, CancellationToken token);

    /// <summary>
    /// Bind the created object to the original to trace further change operations.
    /// </summary>
    Task<GraphObject> BindEntityNoLockAsync(GraphObject lastState, string originalId, string originalPath);

    /// <summary>
    /// Bind the created object to the original to trace further change operations.
    /// </summary>
    Task<GraphObject> BindEntityAsync(GraphObject lastState, string originalId, string originalPath, CancellationToken token);

    /// <summary>
    /// Updates last state properties by the given patch.
    /// </summary>
    Task UpdateAsync(GraphObject patch, string lastStateId, EntitySetState setState, CancellationToken token);

    /// <summary>
    /// Acquires owner access to LastState entities.
    /// </summary>
    Task<IDisposable> LockAsync(string system, string objectType, CancellationToken token);
}

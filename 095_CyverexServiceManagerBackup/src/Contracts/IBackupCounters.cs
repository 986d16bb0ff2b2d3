using Cyverex.ServiceManager.Backup.Cache;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Receives backup progress events per entity set and per job, and exposes the collected
/// statistics.
/// </summary>
public interface IBackupCounters
{
    /// <summary>
    /// Backup is performed in idle time, i.e. no productive objects exist in the system. 
    /// </summary>
    bool IsIdleRun { get; }

    Schema.Contracts.Models.Jobs.statsCounter[] GetStats();

    /// <summary>
    /// Called with the results of LastState writes for one entity set.
    /// </summary>
    Task OnEntityUpdateAsync(IEnumerable<LastStateWriteResult> writeResults, EntitySetState setState);

    /// <summary>
    /// Reports how many history records were created for the entity set.
    /// </summary>
    Task OnRecordCreationAsync(int count, EntitySetState setState);

    Task OnEntitySetCompletionAsync(EntitySetState setState);

    Task OnJobCompletionAsync(SnapshotState snapshot);
}

/*
 * Declares storage operations for checkpoints, looked up by partition, managed system id, optional
 * job id and optional name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.History;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface ICheckpointService
{
    /// <summary>
    /// Receives any existing checkpoint with the snapshot identity and time, so one entry point
    /// serves both creating and updating.
    /// </summary>
    Task<checkpoint> CreateOrUpdateAsync(
        checkpoint existing, 
        string managedSystemId,
        Guid snapshotId,
        Guid jobId, 
        DateTime snapshotDateTime,
        partition partition, 
        string name = null,
        TimeSpan? resetPeriod = default,
        bool auxiliary = false);

    Task<checkpoint> FindCheckPointAsync(partition partition, string mgmtSystemId, Guid jobId, string name = null);
    /// <summary>
    /// Same lookup without a job id.
    /// </summary>
    Task<checkpoint> FindCheckPointAsync(partition partition, string mgmtSystemId, string name = null);

    Task ResetAsync(string id);

    Task CompleteAsync(string id, string syncCookie, CheckpointProps props);

    Task<IEnumerable<checkpoint>> QueryAsync();

    Task<CheckpointProps> GetPropsAsync(string id);
}

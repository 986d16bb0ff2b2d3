namespace Cyverex.Agent.Backup.Contracts;

using System;
using System.Collections.Generic;
using Cyverex.Agent.Backup.Contracts.VSS;
using Cyverex.Agent.VSS;
using Cyverex.Agent.VSS.Native;

public interface IVssService : IDisposable
{
    /// <summary>
    /// Must be called before the other members; selectedWriters restricts the writers used in the
    /// session.
    /// </summary>
    void Initialize(VSS_SNAPSHOT_CONTEXT ctx, params Guid[] selectedWriters);
    IEnumerable<VssWriterMetadata> GetWritersMetadata();
    IEnumerable<VssWriterState> GetWritersState();
    IEnumerable<VssWriterState> GetWritersState(params Guid[] selectedWriters);
    /// <summary>
    /// Starts snapshot using native API
    /// </summary>
    SnapshotResult StartSnapshot();
    /// <summary>
    /// Completes backup session
    /// </summary>
    void CompleteBackup();
    /// <summary>
    /// Cancels backup session
    /// </summary>
    void AbortBackup();
    /// <summary>
    /// Takes the result of StartSnapshot from the same session.
    /// </summary>
    IEnumerable<SnapshotFile> EnumerateSnapshotFiles(SnapshotResult snapResult);
}

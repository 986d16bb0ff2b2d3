/*
 * Gives the agent's log events fixed numeric identities, so each message can be filtered by a
 * stable EventId number as well as by name. Each name comes from nameof on its own field, so
 * renaming a field changes the logged name but keeps the number. The numbers fall into bands:
 * worker lifecycle from 50001, workflow from 50020 to 50055, snapshot and backup from 50100 to
 * 50105.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts.Models.Logging;
using Microsoft.Extensions.Logging;

namespace Cyverex.Agent.ForestRecovery.Logging;

public static class Events
{
    /// <summary>
    /// Worker and management worker events alternate, odd numbers for the worker and even for the
    /// management worker, in pairs for start, stop and failure.
    /// </summary>
    public static readonly EventId WorkerStarted = new EventId(50001, nameof(WorkerStarted));
    public static readonly EventId ManagementWorkerStarted = new EventId(50002, nameof(ManagementWorkerStarted));
    public static readonly EventId WorkerStopped = new EventId(50003, nameof(WorkerStopped));
    public static readonly EventId ManagementWorkerStopped = new EventId(50004, nameof(ManagementWorkerStopped));
    public static readonly EventId WorkerFailed = new EventId(50005, nameof(WorkerFailed));
    public static readonly EventId ManagementWorkerFailed = new EventId(50006, nameof(ManagementWorkerFailed));

    public static readonly EventId WorkflowStarting = new EventId(50020, nameof(WorkflowStarting));
    public static readonly EventId WorkflowRunning = new EventId(50021, nameof(WorkflowRunning));
    public static readonly EventId WorkflowRunningFromSaved = new EventId(50022, nameof(WorkflowRunningFromSaved));
    public static readonly EventId WorkflowCompleted = new EventId(50023, nameof(WorkflowCompleted));
    public static readonly EventId WorkflowCompletedWithErrors = new EventId(50024, nameof(WorkflowCompletedWithErrors));
    public static readonly EventId WorkflowCompletedWithWarnings = new EventId(50025, nameof(WorkflowCompletedWithWarnings));
    public static readonly EventId WorkflowStopped = new EventId(50026, nameof(WorkflowStopped));
    public static readonly EventId WorkflowCancelled = new EventId(50027, nameof(WorkflowCancelled));
    /// <summary>
    /// Action and failure events start a new band at 50050, leaving 50028 to 50049 unused.
    /// </summary>
    public static readonly EventId WorkflowExecuteAction = new EventId(50050, nameof(WorkflowExecuteAction));
    public static readonly EventId WorkflowFailed = new EventId(50051, nameof(WorkflowFailed));
    public static readonly EventId RemoteChannelFailed = new EventId(50055, nameof(RemoteChannelFailed));

    /// <summary>
    /// Snapshot and backup events run consecutively from 50100.
    /// </summary>
    public static readonly EventId SnapshotStarting = new EventId(50100, nameof(SnapshotStarting));
    public static readonly EventId BackupCreating = new EventId(50101, nameof(BackupCreating));
    public static readonly EventId BackupWriting = new EventId(50102, nameof(BackupWriting));
    public static readonly EventId SnapshotCompleting = new EventId(50103, nameof(SnapshotCompleting));
    public static readonly EventId BackupCompacting = new EventId(50104, nameof(BackupCompacting));
    public static readonly EventId BackupCompleted = new EventId(50105, nameof(BackupCompleted));
}

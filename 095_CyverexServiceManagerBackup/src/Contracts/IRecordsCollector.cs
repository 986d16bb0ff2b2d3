/*
 * Turns link changes, deletions and last-state writes into history records for an entity set, and
 * updates the counters passed in.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Collecting history records.
/// </summary>
public interface IRecordsCollector
{
    Task AddLinkChangeAsync(LinkChange linkChange, EntitySetState setState, historyRecordKind kind, IBackupCounters backupCounters);
    /// <summary>
    /// Unlike AddLinkChangeAsync, no record kind is passed; the correlated link changes travel with
    /// the base change.
    /// </summary>
    Task AddLinkChangesAsync(LinkChange linkChange, IEnumerable<CorrelatedLinkChange> correlated, EntitySetState setState, IBackupCounters backupCounters);
    Task AddDeletionAsync(LastStateWriteResult writeResult, EntitySetState setState, IBackupCounters backupCounters);
    /// <summary>
    /// Returns property changes recorded from the given last-state writes.
    /// </summary>
    Task<IEnumerable<RecordPropChange>> AddEntityRecordsAsync(IEnumerable<LastStateWriteResult> lastStateWrites, EntitySetState setState, IBackupCounters backupCounters);
}

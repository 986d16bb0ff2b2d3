/*
 * Priority queue: items are enqueued by object path with a checkpoint time and a rebuild-links
 * flag, then dequeued for each backup action.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Manages priority backup queue. 
/// </summary>
public interface IPriorityBackup
{
    Task EnqueueAsync(IJobActionContext context, string objectPath, bool rebuildLinks, DateTime checkpointTime);
    Task<IEnumerable<PriorityBackupItem>> DequeueAsync(IJobActionContext context, backupActionConfig currentAction);
}

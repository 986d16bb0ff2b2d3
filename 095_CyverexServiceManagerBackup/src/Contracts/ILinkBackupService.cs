/*
 * Backs up the link properties of entities in an entity set. Every call shares the job context,
 * set state and counters. Links are processed in bulk with a parallelism degree, saved per parent,
 * or backed up as forward or delta links. They are removed or rebuilt after a last-state deletion
 * or undeletion.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface ILinkBackupService
{
    Task ProcessLinksAsync(IJobActionContext context, IEnumerable<GraphObject> entities, EntitySetState setState, string linkProperty, int parallelismDegree, IBackupCounters counters);
    Task SaveLinkedEntitiesAsync(IJobActionContext context, GraphObject parent, EntitySetState setState, IEnumerable<GraphObject> liveItems, string linkProperty, IBackupCounters counters);
    Task BackupForwardLinksAsync(IJobActionContext context, EntitySetState state, IEnumerable<string> links, string filter, int parallelismDegree, IBackupCounters counters);
    Task BackupDeltaLinksAsync(IJobActionContext context, EntitySetState state, LinkPropInfo linkPropInfo, IBackupCounters counters);
    /// <summary>
    /// Deletion and undeletion both start from a LastStateWriteResult; the rebuild also takes the
    /// link property names to restore.
    /// </summary>
    Task DeleteLinksAsync(IJobActionContext context, LastStateWriteResult deletion, EntitySetState setState, IBackupCounters counters);
    Task RebuildUndeletedLinksAsync(IJobActionContext context, LastStateWriteResult undeletion, IEnumerable<string> links, EntitySetState setState, IBackupCounters counters);
}

using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Jobs.Contracts;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Manages creation and cleanup of preserved history records. 
/// </summary>
public interface IPreservedRecords
{
    /// <summary>
    /// Called on a deletion write result, to preserve history records of the deleted object.
    /// </summary>
    Task OnDeleteAsync(IJobActionContext context, LastStateWriteResult deletion, EntitySetState setState);
    /// <summary>
    /// Called on an undeletion write result, to clean up or restore the preserved records.
    /// </summary>
    Task OnUndeleteAsync(IJobActionContext context, LastStateWriteResult undeletion, EntitySetState state);
}

using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup;

/// <summary>
/// Manages undelete and recreate operations.
/// </summary>
public interface IUndeleteService
{
    /// <summary>
    /// Undelete object. ProtectedObject contains undelete object state extended with mapping information.
    /// </summary>
    Task<ProtectedObject> UndeleteAsync(GraphObject storedObject, RestoreContext restoreContext);

    /// <summary>
    /// Recreate object.
    /// </summary>
    Task<ProtectedObject> ReCreateAsync(GraphObject storedObject, RestoreContext restoreContext);
}

/*
 * Declares a handler that says whether it is responsible for a stored object under a restore
 * context and access flags, and that accesses it as a ProtectedObject.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IAccessHandler
    {
        Task<ProtectedObject> AccessObjectAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags);

        Task<bool> IsResponsibleAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags);
    }
}

/*
 * Declares deletion of a stored object during restore, plus a check of whether this handler
 * applies to it.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IDeletionHandler
    {
        Task DeleteObjectAsync(GraphObject storedObject, RestoreContext restoreCtx);

        Task<bool> IsResponsibleAsync(GraphObject storedObject, RestoreContext restoreCtx);
    }
}

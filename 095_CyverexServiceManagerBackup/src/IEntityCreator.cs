/*
 * Declares creating a protected object from a stored object during restore, with an optional
 * target path that defaults to null.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IEntityCreator
    {
        Task<ProtectedObject> CreateAsync(GraphObject storedObject, RestoreContext restoreCtx, string targetPath = null);
    }
}

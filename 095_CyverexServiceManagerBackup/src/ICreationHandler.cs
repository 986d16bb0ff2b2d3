/*
 * Declares creating a protected object from a target and entity update during restore.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface ICreationHandler
    {
        Task<ProtectedObject> CreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context);
    }
}

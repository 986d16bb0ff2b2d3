/*
 * Declares pre-update and pre-create hooks, each receiving the target, the entity update and the
 * restore context.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IRestoreHandler
    {
        Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context);

        Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context);
    }
}

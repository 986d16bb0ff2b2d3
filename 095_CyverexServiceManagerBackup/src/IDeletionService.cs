/*
 * Declares deleting an object identified by type and last-state id within a restore.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public interface IDeletionService
    {
        Task DeleteAsync(string objectType, string laststateId, bool syncIfNeeded, RestoreContext restoreContext);
    }
}

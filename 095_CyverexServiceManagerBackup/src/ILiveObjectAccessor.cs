/*
 * Declares four ways to obtain a ProtectedObject during restore: by type and last-state id, by
 * type and original id, by original path, or by last-state path. Each takes access flags that
 * default to LiveAccessFlags.Default.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface ILiveObjectAccessor
    {
        Task<ProtectedObject> AccessAsync(string objectType, string lastStateId, RestoreContext restoreCtx, LiveAccessFlags accessFlags = LiveAccessFlags.Default);

        Task<ProtectedObject> AccessByOriginalIdAsync(string objectType, string originalId, RestoreContext restoreCtx, LiveAccessFlags accessFlags = LiveAccessFlags.Default);

        Task<ProtectedObject> AccessByOriginalPathAsync(string originalPath, RestoreContext restoreCtx, LiveAccessFlags accessFlags = LiveAccessFlags.Default);

        Task<ProtectedObject> AccessAsync(string lastStatePath, RestoreContext restoreCtx, LiveAccessFlags accessFlags = LiveAccessFlags.Default);
    }
}

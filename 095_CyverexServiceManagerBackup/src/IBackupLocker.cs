using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Serializes work on the last-state and live-property data of one system and object type.
    /// Disposing the returned handle releases the lock.
    /// </summary>
    public interface IBackupLocker
    {
        Task<IDisposable> LockLastStateAsync(string system, string type, CancellationToken token);

        Task<IDisposable> LockLivePropsAsync(string system, string type, CancellationToken token);

        /// <summary>
        /// Gets the lock key for the given system and object type.
        /// </summary>
        /// <returns>
        /// Task object containing the lock key.
        /// </returns>
        Task<string> GetLockKeyAsync(string system, string type);
    }
}

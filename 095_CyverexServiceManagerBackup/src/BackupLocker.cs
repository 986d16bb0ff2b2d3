using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Hands out named locks per system and object type so concurrent writers of the same saved
    /// state are serialized; callers dispose the returned handle to release.
    /// </summary>
    public class BackupLocker : IBackupLocker
    {
        private readonly ILog logger;

        private readonly IHistoryService historyService;

        private readonly INamedLocker namedLocker;

        public BackupLocker(ILog logger, INamedLocker namedLocker, IHistoryService historyService)
        {
            this.logger = logger;
            this.historyService = historyService;
            this.namedLocker = namedLocker;
        }

        /// <summary>
        /// Locks last state backup for single object. 
        /// If object is multi-tenant (i.e. has independent Last State history for different systems), then system id is required. 
        /// Single-tenant objects can have null system id.
        /// </summary>
        public async Task<IDisposable> LockLastStateAsync(string system, string type, CancellationToken token)
        {
            var resKey = await this.GetLockKeyAsync(system, type);

            // The "lks_" prefix keeps last-state locks apart from live-property locks on the same
            // key, so holding one never blocks the other.
            return await namedLocker.LockAsync("lks_" + resKey, token);
        }

        /// <summary>
        /// Locks backup for object changes. 
        /// If object is multi-tenant (i.e. has independent backups for different systems), then system id is required. 
        /// Single-tenant objects can have null system id.
        /// </summary>
        public async Task<IDisposable> LockLivePropsAsync(string system, string type, CancellationToken token)
        {
            var resKey = await this.GetLockKeyAsync(system, type);

            return await namedLocker.LockAsync("livep_" + resKey, token);
        }

        /// <summary>
        /// Builds "system_type", normalizing both parts so different spellings of one system or
        /// type map to the same lock.
        /// </summary>
        public async Task<string> GetLockKeyAsync(string system, string type)
        {
            var entityInfo = await this.historyService.GetEntityInfoAsync(type);

            // Prefers the schema's full type name, so an alias and its full name share a lock;
            // falls back to the raw name, then "unknown" when both are null.
            var resType = entityInfo?.EntityType?.FullTypeName() ?? type ?? "unknown";

            // Reformats a GUID system id to its canonical lowercase dashed form, so "{ABC...}" and
            // "abc..." lock the same resource; non-GUID ids pass through unchanged.
            if (system != null && Guid.TryParse(system, out var sysguid))
            {
                system = sysguid.ToString();
            }

            // A null system becomes "unknown", so all single-tenant callers of one type share a
            // single lock.
            var resKey = (system ?? "unknown") + "_" + resType;

            return resKey;
        }
    }
}

/*
 * Extends IStorageService for local storage, adding a sync of backup records for a storage id and
 * an update of that storage, both driven by a localStorageInfo.
 */
namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    using System.Threading.Tasks;

    using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
    using Cyverex.ServiceManager.Storage.Management.Models;

    public interface ILocalStorageService : IStorageService
    {
        Task<BackupSyncResult> SyncBackupsAsync(string storageId, localStorageInfo storageInfo);

        Task UpdateStorageAsync(string storageId, localStorageInfo storageInfo);
    }
}

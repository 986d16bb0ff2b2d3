/*
 * Extends IStorageService for network storage. It creates a storage either from a name, location
 * and account credentials or from a fileStorage with an IStorageClient. It also checks a location,
 * gets a client for a storage and syncs that storage's backups.
 */
namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    using System.Threading.Tasks;

    using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
    using Cyverex.ServiceManager.Storage.Management.Models;

    public interface INetworkStorageService : IStorageService
    {
        Task<networkStorage> CreateStorageAsync(string name, string location, string account, string password, bool attach, bool temporary);

        Task CreateStorageAsync(fileStorage storage, IStorageClient client, bool attach);

        Task<string> ValidateLocationAsync(string name, string path);

        Task<IStorageClient> GetStorageClientAsync(string storageId, passwordCredential credentials);

        Task<BackupSyncResult> SyncBackupsAsync(string storageId, string hostId = null);
    }
}

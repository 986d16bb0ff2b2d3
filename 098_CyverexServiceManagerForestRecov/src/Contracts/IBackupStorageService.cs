/*
 * Declares asynchronous operations on backup storage: creating and fetching a default
 * networkStorage, creating, listing, updating and validating local file storages, and linking or
 * unlinking storages to a job by its id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;


namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IBackupStorageService
{
    Task<networkStorage> CreateDefaultNetworkStorageAsync();

    Task LinkNetworkStorageAsync(networkStorage storage, string jobId);

    Task LinkLocalStorageAsync(localFileStorage localStore, string jobId);

    Task UnlinkLocalStorageAsync(localFileStorage localStore, string jobId);

    /// <summary>
    /// Takes only a job id, unlike the link and unlink calls that each name one storage.
    /// </summary>
    Task CleanLocalStoragesLinksAsync(string jobId);
    Task<string> ValidateLocalPathAsync(string path);
    Task<localFileStorage> CreateLocalStorageAsync(string path, string hostId, string hostName, bool isTemp);
    Task<networkStorage> GetDefaultStorageAsync();
    Task UpdateLocalStorageAsync(string storageId, localStorageInfo storageInfo);
    /// <summary>
    /// Takes the same four arguments as CreateLocalStorageAsync but returns a sequence, which may
    /// hold several storages or none.
    /// </summary>
    Task<IEnumerable<localFileStorage>> GetLocalStoragesAsync(string path, string hostId, string hostName, bool isTemp);
}

using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Interface service for work with Azure storages
    /// </summary>
    internal interface IAzureStorageService : ICloudStorageService
    {
        /// <summary>
        /// Create Azure file storage
        /// </summary>
        /// <param name="subscriptionId">Subscription id</param>
        /// <param name="region">Site region</param>
        /// <param name="groupName">Resource group name</param>
        /// <param name="storageAccount">Storage account name</param>
        /// <param name="shareName">Share name in account</param>
        Task<fileStorage> CreateStorageAsync(string subscriptionId, string region, string groupName, string storageAccount,  string shareName);
    }
}

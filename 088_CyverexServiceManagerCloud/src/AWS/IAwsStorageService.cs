using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    /// <summary>
    /// Interface service for managing storages on AWS
    /// </summary>
    internal interface IAwsStorageService : ICloudStorageService
    {
        /// <summary>
        /// Create AWS file storage
        /// </summary>
        /// <param name="subscriptionId">AWS Account id</param>
        /// <param name="region">Region name</param>
        /// <param name="storageAccount">File storage account</param>
        /// <param name="shareName">Share name</param>
        /// <returns>Return file storage</returns>
        Task<fileStorage> CreateStorageAsync(string subscriptionId, string region, string storageAccount, string shareName);
    }
}

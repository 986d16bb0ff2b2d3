/*
 * Base storage contract that the AWS and Azure storage interfaces extend; it creates a fileStorage
 * for a recovery site and name, reporting through IActionMessages.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Cloud
{
    internal interface ICloudStorageService
    {
        Task<fileStorage> CreateSiteStorageAsync(cloudRecoverySite site, string name, IActionMessages messages);
    }
}

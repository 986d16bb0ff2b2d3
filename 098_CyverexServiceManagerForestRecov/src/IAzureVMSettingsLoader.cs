/*
 * Declares an internal contract that loads AzureVMSettings asynchronously, through a single
 * awaited call with no arguments.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System.Security;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    internal interface IAzureVMSettingsLoader
    {
        Task<AzureVMSettings> LoadSettingsAsync();
    }
}

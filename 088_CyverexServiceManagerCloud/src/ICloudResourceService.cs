/*
 * Contract for querying and creating cloud resources by subscription: locations, VM sizes, storage
 * accounts, resource groups and file shares, plus a portal link for a site. Most calls take a
 * subscription id string. The calls chain: CreateStorageAccountsAsync needs an azureResourceGroup
 * from the group methods, and GetStorageAccountAsync or CreateStorageAccountsAsync yield the
 * azureStorageAccount that the file share calls take.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Cloud
{
    internal interface ICloudResourceService
    {
        /// <summary>
        /// The only call here keyed by user credentials instead of a subscription id, so it can run
        /// before any subscription id is known.
        /// </summary>
        Task<cloudSubscriptionDesc[]> ListSubscriptionsAsync(string username, string refreshToken, string tenant);
        Task<cloudLocation[]> ListLocationsAsync(string subscriptionId);
        Task<cloudLocation> GetLocationAsync(string subscriptionId, string name);

        Task<cloudVmSize[]> ListVMSizesAsync(string subscriptionId);

        Task<azureStorageAccount[]> ListStorageAccountsAsync(string subscriptionId);
        Task<azureStorageAccount> GetStorageAccountAsync(string subscriptionId, string name);
        Task<azureStorageAccount> CreateStorageAccountsAsync(string subscriptionId, string name, azureResourceGroup group);
        /// <summary>
        /// Lets a caller test a candidate name before passing it to CreateStorageAccountsAsync.
        /// </summary>
        Task<ICheckNameAvailabilityResult> CheckStorageAccountNameAsync(string subscriptionId, string name);

        Task<azureResourceGroup[]> ListResourceGroupsAsync(string subscriptionId);
        Task<azureResourceGroup> GetResourceGroupAsync(string subscriptionId, string region, string name);
        Task<azureResourceGroup> CreateResourceGroupAsync(string subscriptionId, string name, cloudLocation location);
        Task DeleteResourceGroupAsync(string subscriptionId, string region, string resourceGroup);

        Task<cloudFileShare[]> ListFileSharesAsync(string subscriptionId);
        Task<cloudFileShare> GetFileShareByNameAsync(azureStorageAccount account, string name);
        Task<cloudFileShare> CreateFileShareAsync(azureStorageAccount account, string name);

        Task<string> GenerateSitePortalLinkAsync(GraphObject site);
    }
}

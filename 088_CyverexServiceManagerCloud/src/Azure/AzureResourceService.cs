/*
 * Wraps the Azure management and file-share SDKs to list, look up and create the cloud resources a
 * recovery subscription uses, and maps each SDK object into the program's own schema models. Most
 * operations first get a management client from the injected factory for a subscription id. They
 * then call the SDK and translate region names into display names through the subscription's
 * location list. Storage accounts are fetched together with their access keys, and those keys are
 * what the file-share methods later use to build connection strings. Subscription details and
 * recovery sites that are not already loaded are read through the request service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using IStorageAccount = Microsoft.Azure.Management.Storage.Fluent.IStorageAccount;

namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Serves both the Azure-specific resource interface and the generic cloud resource interface,
    /// and holds no state beyond its three injected dependencies.
    /// </summary>
    internal class AzureResourceService : IAzureResourceService, ICloudResourceService
    {
        #region Constructor

        public AzureResourceService(IAzureResourcesClientFactory azureClientFactory, IRequestService requestService, ILog logger)
        {
            this.azureClientFactory = azureClientFactory;
            this.requestService = requestService;
            this.logger = logger;
        }

        #endregion Constructor

        #region Members

        /// <summary>
        /// Receives warnings for failures that are swallowed, so those methods still return partial
        /// or null results.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// Builds management clients, either from stored subscription credentials, from a user
        /// refresh token and tenant, or from a subscription id alone.
        /// </summary>
        private readonly IAzureResourcesClientFactory azureClientFactory;
        /// <summary>
        /// Reads subscription and recovery-site objects in read-only mode when they are needed.
        /// </summary>
        private readonly IRequestService requestService;

        #endregion Members

        #region IAzureResourceService Members

        /// <summary>
        /// Loads the stored subscription record first, because the client needs its expanded
        /// credentials and the real Azure subscription id, not the id passed in.
        /// </summary>
        public async Task<cloudLocation[]> ListLocationsAsync(string subscriptionId)
        {
            var subscription = await GetSubscriptionAsync(subscriptionId);
            var azure = await azureClientFactory.CreateClientAsync(subscription.credentials);
            var locations = await azure.Subscriptions.GetByIdAsync(subscription.subscriptionId);

            return locations.ListLocations().Select(
                x => new cloudLocation
                {
                    id = x.Name,
                    displayName = x.DisplayName,
                    objectName = x.DisplayName,
                    name = x.Name
                }).ToArray();
        }

        /// <summary>
        /// Matches the name case-insensitively against both the short name and the display name, so
        /// "eastus" and "East US" both match; returns null when nothing matches.
        /// </summary>
        public async Task<cloudLocation> GetLocationAsync(string subscriptionId, string name)
        {
            var locations = await ListLocationsAsync(subscriptionId);
            return locations.FirstOrDefault(a => a.name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                                                 a.displayName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public async Task<cloudVmSize[]> ListVMSizesAsync(string subscriptionId)
        {
            // Queries only these three regions, so sizes offered only in other regions are not
            // returned.
            var regions = new[] { Region.USEast, Region.USWest, Region.EuropeNorth };

            var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var vmSizesProvider = azureClient.VirtualMachines.Sizes;

            // A concurrent dictionary, because the per-region loads below run at the same time and
            // write into it together.
            var vmSizes = new ConcurrentDictionary<string, Microsoft.Azure.Management.Compute.Fluent.IVirtualMachineSize>();

            // Catches and logs each region's failure on its own, so one failing region still
            // leaves the sizes from the others.
            async Task LoadRegionSizesAsync(Region region)
            {
                try
                {
                    var sizes = await vmSizesProvider.ListByRegionAsync(region);
                    // Keeps sizes from 1024 MB to 131072 MB inclusive, that is 1 GB to 128 GB of
                    // memory.
                    foreach (var size in sizes.Where(
                                 size => size.MemoryInMB is >= 1024 and <= 131072))
                    {
                        // TryAdd keeps the first copy of a size name that any region reports, so a
                        // size listed in all three regions shows up once.
                        vmSizes.TryAdd(size.Name, size);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn($"Failed to get VM sizes for subscription {subscriptionId} in region {region.Name}", e);
                }
            }

            await Task.WhenAll(regions.Select(LoadRegionSizesAsync));

            // RAM is reported in GB by dividing the megabyte figure by 1024; for example, 2048 MB
            // becomes 2.
            return vmSizes.Values.Select(
                x => new cloudVmSize
                {
                    id = x.Name,
                    name = x.Name,
                    cpu = x.NumberOfCores,
                    ram = x.MemoryInMB / 1024,
                    objectName = x.Name
                }).ToArray();
        }

        /// <summary>
        /// Works from a user's refresh token and tenant rather than from a stored subscription, so
        /// it can list subscriptions before any are saved.
        /// </summary>
        public async Task<cloudSubscriptionDesc[]> ListSubscriptionsAsync(string username, string refreshToken,
                                                                          string tenant)
        {
            var azure = await azureClientFactory.CreateClientAsync(username, refreshToken, tenant);
            var subscriptions = await azure.Subscriptions.ListAsync(true);

            // Parsing through Guid turns each id into the lowercase hyphenated form, and an id
            // that is not a GUID throws a FormatException.
            return subscriptions.Select(
                x => new cloudSubscriptionDesc
                {
                    id = new Guid(x.SubscriptionId).ToString(),
                    displayName = x.DisplayName
                }).ToArray();
        }

        /// <summary>
        /// Fetches the subscription's locations once and shares them across all accounts, then
        /// loads every account's keys in parallel.
        /// </summary>
        public async Task<azureStorageAccount[]> ListStorageAccountsAsync(string subscriptionId)
        {
            var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var storageAccounts = await azureClient.StorageAccounts.ListAsync(true);
            var locations = azureClient.GetCurrentSubscription().ListLocations();
            var results = await Task.WhenAll(storageAccounts.Select(a => AllocateStorageAccountsAsync(a, locations)));

            // Drops null entries, which the allocation helper returns only for a null account;
            // accounts whose keys failed to load are still kept, with null keys.
            return results.Where(a => a != null).ToArray();
        }

        public async Task<azureStorageAccount> GetStorageAccountAsync(string subscriptionId, string name)
        {
            var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var storageAccounts = await azureClient.StorageAccounts.ListAsync(true);
            var locations = azureClient.GetCurrentSubscription().ListLocations();

            // Lists every account and filters locally by a case-insensitive name match; returns
            // null when no account has that name.
            var account = storageAccounts.FirstOrDefault(a =>
                                                             a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (account == null)
            {
                return null;
            }

            return await AllocateStorageAccountsAsync(account, locations);
        }

        public async Task<ICheckNameAvailabilityResult> CheckStorageAccountNameAsync(string subscriptionId, string name)
        {
            var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            // Wraps the SDK result so callers depend on the provider contract type rather than the
            // SDK type.
            return new AzureCheckNameAvailabilityResultFacade(
                await azureClient.StorageAccounts.CheckNameAvailabilityAsync(name));
        }

        public async Task<azureStorageAccount> CreateStorageAccountsAsync(string subscriptionId, string name,
                                                                           azureResourceGroup group)
        {
            var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            // Create() runs synchronously and blocks until the account exists; the account uses
            // locally redundant standard storage in the group's region and group.
            var account = azureClient.StorageAccounts
                                     .Define(name)
                                     .WithRegion(group.location)
                                     .WithExistingResourceGroup(group.name)
                                     .WithSku(Microsoft.Azure.Management.Storage.Fluent.StorageAccountSkuType.Standard_LRS)
                                     .Create();

            // The new account goes through the same mapping as listed accounts, so its keys and
            // display-name location are filled in the same way.
            var locations = azureClient.GetCurrentSubscription().ListLocations();
            return await AllocateStorageAccountsAsync(account, locations);
        }

        public async Task<azureResourceGroup[]> ListResourceGroupsAsync(string subscriptionId)
        {
            var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var resourceGroups = azureClient.ResourceGroups.List();
            var locations = azureClient.GetCurrentSubscription().ListLocations();

            // Reports each group's location as the display name when the subscription knows the
            // region, otherwise as the raw region name.
            return resourceGroups.Select(
                a =>
                    new azureResourceGroup
                    {
                        id = a.Name,
                        name = a.Name,
                        location = GetRegionDisplayName(locations, a.RegionName),
                        objectName = a.Name
                    }).ToArray();
        }

        public async Task<azureResourceGroup> GetResourceGroupAsync(string subscriptionId,
                                                                    string region, string name)
        {
            var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            try
            {
                // Any failure during the lookup, including a group that does not exist, is logged
                // at info level and gives null instead of an exception.
                var rg = await azureClient.ResourceGroups.GetByNameAsync(name);
                if (rg != null)
                {
                    var locations = azureClient.GetCurrentSubscription().ListLocations();
                    return new azureResourceGroup
                    {
                        id = rg.Name,
                        name = rg.Name,
                        location = GetRegionDisplayName(locations, rg.RegionName),
                        objectName = rg.Name
                    };
                }
            }
            catch (Exception e)
            {
                this.logger.Info($"Unable to find Azure group {name}", e);
            }

            return null;
        }

        public async Task<azureResourceGroup> CreateResourceGroupAsync(string subscriptionId, string name,
                                                                       cloudLocation location)
        {
            var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            // Unlike the list and get methods, the returned location below is the raw region name,
            // not a display name.
            var group = await azureClient.ResourceGroups.Define(name).WithRegion(location.name).CreateAsync(default, true);

            return new azureResourceGroup
            {
                id = group.Name,
                name = group.Name,
                location = group.RegionName,
                objectName = group.Name
            };
        }

        /// <summary>
        /// BeginDelete starts a long-running deletion and returns without waiting for it to finish;
        /// failures are logged and then rethrown to the caller.
        /// </summary>
        public async Task DeleteResourceGroupAsync(string subscriptionId, string region, string resourceGroup)
        {
            try
            {
                logger.Info($"Initiate deletion for resource group {resourceGroup}");
                var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
                await azureClient.ResourceGroups.BeginDeleteByNameAsync(resourceGroup);
            }
            catch (Exception e)
            {
                this.logger.Warn($"Cannot delete resource group {resourceGroup}", e);
                throw;
            }
        }

        /// <summary>
        /// Flattens the shares of every storage account in the subscription, and accounts with no
        /// usable key add nothing.
        /// </summary>
        public async Task<cloudFileShare[]> ListFileSharesAsync(string subscriptionId)
        {
            var accounts = await ListStorageAccountsAsync(subscriptionId);
            return accounts.SelectMany(a => ListAccountFileShares(a)).ToArray();
        }

        /// <summary>
        /// Does the share lookup synchronously and only wraps the result in a completed task, so
        /// the caller blocks while shares are enumerated.
        /// </summary>
        public Task<cloudFileShare> GetFileShareByNameAsync(azureStorageAccount account, string name)
        {
            var rtn = ListAccountFileShares(account, name).FirstOrDefault();
            return Task.FromResult(rtn);
        }

        public async Task<cloudFileShare> CreateFileShareAsync(azureStorageAccount account, string name)
        {
            // Uses the first key that has a value; a missing account, missing keys or only empty
            // keys all give a NotFoundException carrying the account name if known.
            var key = account?.keys?.FirstOrDefault(a => a.value != null);
            if (key == null)
            {
                throw new NotFoundException(Errors.Azure_AccountKeyNotFound, account?.name);
            }

            var connectionString =
                $"DefaultEndpointsProtocol=https;AccountName={account.name};AccountKey={key.value};EndpointSuffix=core.windows.net";

            var shareClient = new ShareServiceClient(connectionString);
            // Creates the share with a 5120 GB quota and a fixed description in its metadata; if a
            // share with that name already exists, the service call throws.
            var share = await shareClient.CreateShareAsync(
                            name, new ShareCreateOptions
                            {
                                QuotaInGB = 5120,
                                Metadata = new Dictionary<string, string> { { "Description", "Daltator Guardian Backup Location" } }
                            });

            // Builds the returned descriptor from the account and requested name, not from the
            // service response.
            return AllocateShare(account, name);
        }

        #endregion IAzureResourceService Members

        #region Helpers

        /// <summary>
        /// Accepts either the record id or the Azure subscription id, and doubles single quotes so
        /// the value stays a valid OData string literal inside the filter.
        /// </summary>
        private async Task<cloudSubscription> GetSubscriptionAsync(string id)
        {
            var escapedId = id?.Replace("'", "''");
            var filter = $"{nameof(cloudSubscription.id)} eq '{escapedId}' or {nameof(cloudSubscription.subscriptionId)} eq '{escapedId}'";
            var subscriptions = await this.requestService.GetAsync<cloudSubscription>(
                                    GraphPath.Build(GraphPath.ManagedSubscriptions, id),
                                    null,
                                    new QueryOption[]
                                    {
                                        new FilterOption(filter),
                                        new ExpandOption(nameof(cloudSubscription.credentials))
                                    },
                                    ExecutionFlow.ReadOnly);

            // A null result means no matching record, which is reported as a not-found error
            // rather than returned.
            if (subscriptions == null)
            {
                throw new NotFoundException(Errors.Azure_SubscriptionNotFound, id);
            }

            return subscriptions;
        }

        /// <summary>
        /// Needs the subscription's location list so the account's region can be reported as a
        /// display name.
        /// </summary>
        private async Task<azureStorageAccount> AllocateStorageAccountsAsync(
            IStorageAccount account, IEnumerable<ILocation> locations)
        {
            if (account == null)
            {
                return null;
            }

            // A key fetch failure, such as missing permission to list keys, is only logged, and
            // the account is returned with null keys.
            IReadOnlyList<StorageAccountKey> keys = null;
            try
            {
                keys = await account.GetKeysAsync();
            }
            catch (Exception e)
            {
                this.logger.Warn($"Failed to get storage account {account.Name} keys", e);
            }

            return new azureStorageAccount
            {
                id = account.Name,
                resourceGroupName = account.ResourceGroupName,
                name = account.Name,
                location = GetRegionDisplayName(locations, account.RegionName),
                objectName = account.Name,
                keys = keys?.Select(
                    a => new accessKey
                    {
                        name = a.KeyName,
                        value = a.Value
                    }).ToArray()
            };
        }

        /// <summary>
        /// The id joins account id and share name with no separator; account "acct1" with share
        /// "backup" gives id "acct1backup" and UNC path \\acct1.file.core.windows.net\backup.
        /// </summary>
        private static cloudFileShare AllocateShare(azureStorageAccount account, string shareName)
        {
            return new cloudFileShare
            {
                id = account.id + shareName,
                name = shareName,
                storageAccountName = account.name,
                path = @"\\" + account.name + ".file.core.windows.net\\" + shareName
            };
        }

        /// <summary>
        /// Falls back to the raw region name when the location list is null or has no
        /// case-insensitive match.
        /// </summary>
        private static string GetRegionDisplayName(IEnumerable<ILocation> locations, string name)
        {
            return locations?.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.DisplayName ??
                   name;
        }

        /// <summary>
        /// Returns an empty array, without calling the service, when the account has no non-empty
        /// key.
        /// </summary>
        private cloudFileShare[] ListAccountFileShares(azureStorageAccount account,
                                                       string nameFilter = null)
        {
            var shares = new List<cloudFileShare>();
            var key = account.keys?.FirstOrDefault(a => !string.IsNullOrEmpty(a.value));

            if (string.IsNullOrEmpty(key?.value))
            {
                return shares.ToArray();
            }

            var connectionString =
                $"DefaultEndpointsProtocol=https;AccountName={account.name};AccountKey={key.value};EndpointSuffix=core.windows.net";

            var shareClient = new ShareServiceClient(connectionString);

            // With a filter, the prefix query can also return longer names ("backup" also finds
            // "backup2"), so an exact case-insensitive match is applied after it; pages with null
            // values are skipped, and AsPages enumerates synchronously.
            var accountShares = string.IsNullOrEmpty(nameFilter)
                                    ? shareClient.GetShares().AsPages(default).Where(a => a.Values != null).SelectMany(a => a.Values)
                                    : shareClient.GetShares(prefix: nameFilter).AsPages(default)
                                                 .Where(a => a.Values != null)
                                                 .SelectMany(a => a.Values)
                                                 .Where(a => a.Name.Equals(nameFilter, StringComparison.OrdinalIgnoreCase));
            shares.AddRange(accountShares.Select(a => AllocateShare(account, a.Name)));

            return shares.ToArray();
        }

        #endregion Helpers

        #region ICloudResourceService Members

        /// <summary>
        /// Builds an HTML anchor that opens the recovery site's resource group in the Azure portal,
        /// in a new tab.
        /// </summary>
        public async Task<string> GenerateSitePortalLinkAsync(GraphObject recoverySite)
        {
            var recoverySiteSubscription = recoverySite.Get<cloudSubscription>(nameof(cloudRecoverySite.subscription));
            var resourceGroup = recoverySite.Get<string>(nameof(cloudRecoverySite.resourceGroup));
            var subscriptionId = recoverySiteSubscription?.Get<string>(nameof(cloudSubscription.subscriptionId));

            // Uses the values already loaded on the passed object when both are present, and
            // otherwise reloads the site with its resource group selected and its subscription
            // expanded.
            if (string.IsNullOrEmpty(resourceGroup) || string.IsNullOrEmpty(subscriptionId))
            {
                var site = await requestService.GetAsync<cloudRecoverySite>(GraphPath.Build(GraphPath.RecoverySites, recoverySite.GetId()),
                               new[] { nameof(cloudRecoverySite.resourceGroup) },
                               new[] { new ExpandOption(nameof(cloudRecoverySite.subscription)) },
                               ExecutionFlow.ReadOnly);

                resourceGroup = site.resourceGroup;
                subscriptionId = site.subscription?.subscriptionId;
                recoverySiteSubscription = site.subscription;
            }

            var azureDomain = string.Empty;

            if (recoverySiteSubscription != null)
            {
                // The tenant comes from the name of the subscription's credential; when it is not
                // loaded, the subscription is reread with its credentials expanded.
                var tenant = recoverySiteSubscription.Get<connectionCredential>(nameof(cloudSubscription.credentials))?.GetName();
                if (string.IsNullOrEmpty(tenant))
                {
                    var subscription =
                        await requestService.GetAsync<cloudSubscription>(
                            GraphPath.Build(GraphPath.ManagedSubscriptions, recoverySiteSubscription.GetId()),
                            null,
                            new[] { new ExpandOption(nameof(cloudSubscription.credentials)) },
                            ExecutionFlow.ReadOnly);

                    tenant = subscription.credentials.name;
                }

                azureDomain = tenant?.Contains("@") == true ? tenant.Split("@")[1] : "";
            }

            var resourceLink = $"https://portal.azure.com/#@{azureDomain}/resource/subscriptions/{subscriptionId}/resourceGroups/{resourceGroup}";
            var linkText = Messages.RecoverySite_OpenInAzurePortal;

            return $"<a target=\"_blank\" href=\"{resourceLink}\">{linkText}</a>";
        }

        #endregion ICloudResourceService Members
    }
}

/*
 * Provisions Azure file shares and registers them as network storage entries through the request
 * service. CreateStorageAsync finds the subscription and takes a named lock. It then resolves or
 * creates the region, resource group, storage account and share, and registers the share path with
 * an account key. The public CreateSiteStorageAsync returns an existing temporary storage for a
 * recovery site's backups share, or creates one with retries and links it to the site. Both paths
 * end in AddNetworkStorageAsync, which calls the addNetworkStorage graph action; only the site
 * path marks the entry temporary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Rest;

namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Implementation of Azure storage services.
    /// </summary>
    /// <seealso cref="IAzureStorageService" />
    /// <seealso cref="ICloudStorageService" />
    internal class AzureStorageService : IAzureStorageService, ICloudStorageService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IAzureResourceService cloudResourceService;
        /// <summary>
        /// Used only to validate the UNC share path before the share is looked up or created.
        /// </summary>
        private readonly INetworkStorageService _networkStorageService;
        /// <summary>
        /// Supplies the async lock that serializes share creation per subscription, share name and
        /// group within this process.
        /// </summary>
        private readonly INamedLocker namedLocker;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorageService"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="requestService">The request service.</param>
        /// <param name="cloudResourceService">The azure resource service.</param>
        /// <param name="networkStorageService">The local storage service.</param>
        /// <param name="namedLocker">The named locker service.</param>
        public AzureStorageService(
            ILog logger,
            IRequestService requestService,
            IAzureResourceService cloudResourceService,
            INetworkStorageService networkStorageService,
            INamedLocker namedLocker)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.cloudResourceService = cloudResourceService;
            this.namedLocker = namedLocker;
            this._networkStorageService = networkStorageService;
        }

        // Using lock doesn't prevent other instances from creating the share, but it helps avoid
        // errors within the WebAPI instance
        public async Task<fileStorage> CreateStorageAsync(string subscriptionId, string region, string groupName, string storageAccountName, string shareName)
        {
            // A null share name falls back to "backups", the same share name the recovery-site
            // path builds its location from.
            shareName ??= "backups";
            if (string.IsNullOrEmpty(storageAccountName))
            {
                // The generated name joins the UTC year, month, day, hour and minute without zero
                // padding, so a month of 3 adds "3" rather than "03" and the name length varies.
                var date = DateTime.UtcNow;
                storageAccountName = $"cgfr{date.Year}{date.Month}{date.Day}{date.Hour}{date.Minute}";
            }

            // Credentials are expanded into the subscription record; a null result from
            // TryGetAsync becomes a NotFoundException.
            var subscription = await requestService.TryGetAsync<cloudSubscription>(
                GraphPath.Build(GraphPath.ManagedSubscriptions, subscriptionId),
                options: new[] { new ExpandOption(new[] { nameof(cloudSubscription.credentials) }) });
            if (subscription == null)
                throw new NotFoundException(Errors.StorageMgmt_SubscriptionNotFound);

            // The lock key uses the resolved subscription id, and a null group name simply becomes
            // an empty segment of the key.
            using (await namedLocker.LockAsync($"az_share_{subscription.id}_{shareName}_{groupName}"))
            {
                var location = default(cloudLocation);
                // Region is optional, but when one is given it must resolve, otherwise the request
                // fails before anything is created.
                if (!string.IsNullOrEmpty(region))
                {
                    location = await cloudResourceService.GetLocationAsync(subscription.id, region);
                    if (location == null)
                        throw new NotFoundException(Errors.StorageMgmt_RegionNotFound, region);
                }

                var group = default(azureResourceGroup);
                // The group is only looked up when a name is given; a null group triggers creation
                // below only when the account does not exist yet.
                if (!string.IsNullOrEmpty(groupName))
                    group = await cloudResourceService.GetResourceGroupAsync(subscription.id, region, groupName);

                var account = await cloudResourceService.GetStorageAccountAsync(subscription.id, storageAccountName);
                if (account == null)
                {
                    var result = await cloudResourceService.CheckStorageAccountNameAsync(subscription.id, storageAccountName);
                    // A null IsAvailable counts as unavailable, so the name check's message is
                    // logged and returned as a bad request.
                    if (result.IsAvailable != true)
                    {
                        logger.Warn($"Storage account name {storageAccountName} check failed: {result.Message}");
                        throw new BadRequestException(result.Message);
                    }

                    if (group == null)
                    {
                        // With no region supplied, the new resource group is placed in US East.
                        location ??= await cloudResourceService.GetLocationAsync(subscription.id, Microsoft.Azure.Management.ResourceManager.Fluent.Core.Region.USEast.Name.ToString());
                        group = await cloudResourceService.CreateResourceGroupAsync(subscription.id, groupName ?? "DaltatorGuardianBackups", location);
                    }

                    // The new account is created inside the resolved or newly created group.
                    account = await cloudResourceService.CreateStorageAccountsAsync(subscription.id, storageAccountName, group);
                }
                else
                {
                    // For an existing account, any requested group or region must match the
                    // account's own, compared case-insensitively; the region is matched on the
                    // location's display name.
                    if (group != null && !string.Equals(account.resourceGroupName, group.name, StringComparison.OrdinalIgnoreCase))
                        throw new BadRequestException(string.Format(Errors.StorageMgmt_SorageAccountIncorrectGroup, account.name, account.resourceGroupName));

                    if (location != null && !string.Equals(account.location, location.displayName, StringComparison.OrdinalIgnoreCase))
                        throw new BadRequestException(string.Format(Errors.StorageMgmt_SorageAccountIncorrectRegion, account.name, account.location));
                }

                // UNC path of the Azure Files share on the account's file endpoint.
                var path = $@"\\{account.name}.file.core.windows.net\{shareName}";
                await _networkStorageService.ValidateLocationAsync(path, path);

                // Finding the share before creating it lets repeated calls reuse an existing
                // share.
                var share = await cloudResourceService.GetFileShareByNameAsync(account, shareName);
                if (share == null)
                    share = await cloudResourceService.CreateFileShareAsync(account, shareName);

                // The first key with a non-null value becomes the password for the network storage
                // entry.
                var accessKey = account.keys.FirstOrDefault(a => a.value != null).value;
                // The share path serves as both name and location; the entry is attached and not
                // temporary.
                return await AddNetworkStorageAsync(share.path, share.path, account.name, accessKey, true, false);
            }
        }

        public async Task<fileStorage> CreateSiteStorageAsync(cloudRecoverySite site, string name, IActionMessages messages)
        {
            // Site storage always targets the backups share of the site's storage account.
            var storageLocation = $@"\\{site.storageAccountName}.file.core.windows.net\backups";
            // Matches a temporary network storage at exactly this escaped location, the same
            // filter used after a conflict below.
            var filter = $"{nameof(fileStorage.location)} eq '{UriHelper.EscapeValue(storageLocation)}' and {nameof(fileStorage.type)} eq '{storageType.network}' and {nameof(fileStorage.temporary)} eq true";

            // An already registered temporary storage is returned as is, without relinking it to
            // the site.
            var item = await requestService.SearchFirstAsync<fileStorage>(GraphPath.Storages, options: new[] { new FilterOption(filter) });
            if (item != null)
                return item;

            // Runs up to 29 attempts; only DuplicateNameException leads to a retry, because the
            // private overload turns every other failure into a returned value.
            for (var step = 1; step < 30; step++)
            {
                try
                {
                    item = await CreateSiteStorageAsync(site, name, storageLocation, messages);
                    break;
                }
                catch (Provider.Contracts.Exceptions.DuplicateNameException)
                {
                    // Introduce a small delay to avoid retrying at the same time
                    await Task.Delay(new Random().Next(10, 300));
                }
            }

            // If every attempt hit a duplicate name, or creation failed and was reported, item is
            // null and the site is left unlinked.
            if (item != null)
                await requestService.LinkAsync(GraphPath.Build(site.objectPath, "storage"), item.objectPath);

            return item;
        }

        private async Task<fileStorage> CreateSiteStorageAsync(cloudRecoverySite site, string name, string storageLocation, IActionMessages messages)
        {
            try
            {
                // A fresh unique name is generated on each attempt, which lets a retry succeed
                // after another caller took the previous name.
                name = await requestService.GenerateUniqueNameAsync(GraphPath.Storages, string.Format(Messages.RecoverySite_TempStorageName, name ?? site.name));
                var itemStorage = await AddNetworkStorageAsync(name, storageLocation, site.storageAccountName, site.storageAccountKey, true, true);

                await messages.ReportAsync(site, Messages.Forest_RecoverySiteTempStorageAdded, name);
                return itemStorage;
            }
            catch (Provider.Contracts.Exceptions.DuplicateNameException)
            {
                // Rethrown so the public overload's loop can retry with a new name.
                throw;
            }
            catch (Common.Contracts.Exceptions.ConflictException)
            {
                // A conflict means storage at this location was registered concurrently, so that
                // existing entry is returned instead.
                var filter = $"{nameof(fileStorage.location)} eq '{UriHelper.EscapeValue(storageLocation)}' and {nameof(fileStorage.type)} eq '{storageType.network}' and {nameof(fileStorage.temporary)} eq true";
                return await requestService.SearchFirstAsync<fileStorage>(GraphPath.Storages, options: new[] { new FilterOption(filter) });
            }
            catch (Exception ex)
            {
                // Any other failure is reported against the site and null is returned, which ends
                // the retry loop without linking.
                await messages.ReportErrorAsync(site, Messages.Forest_CreatingRecoverySiteTempStorageFailed, name, ex.Message);
                return null;
            }
        }

        private async Task<fileStorage> AddNetworkStorageAsync(string name, string location, string account, string password, bool attach, bool temporary)
        {
            // Keys are the parameter names of the addNetworkStorage action.
            var args = new Dictionary<string, object>
            {
                { "name", name },
                { "location", location },
                { "account", account },
                { "password", password },
                { "attach", attach },
                { "temporary", temporary }
            };
            // The cast with as yields null when the action result is not a fileStorage.
            return await requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.Storages, "cyverex.graph.addNetworkStorage"), args) as fileStorage;
        }
    }
}

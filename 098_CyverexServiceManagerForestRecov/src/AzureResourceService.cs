/*
 * Answers Azure inventory and provisioning queries for one subscription and maps the SDK objects
 * into the service's own location, VM size, resource group, storage account and file share models.
 * A subscription's Azure clients are usually made from its id by the client factory. Location
 * listing instead loads the subscription record, with its credentials, through the request
 * service. Storage account keys fetched during mapping are what the file share methods later use
 * to build their connection strings. Region names are turned into display names through a location
 * list fetched once per call.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Storage.Fluent;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Azure.Storage.Files.Shares.Models;
using Azure.Storage.Files.Shares;
using Cyverex.ServiceManager.Resources;
using System.IO;

namespace Cyverex.ServiceManager.ForestRecovery;

public class AzureResourceService : IAzureResourceService
{
    private readonly ILog logger;
    /// <summary>
    /// Makes Azure management clients either from a subscription id or from explicit credentials.
    /// </summary>
    private readonly IAzureResourcesClientFactory azureClientFactory;
    /// <summary>
    /// Used only to load managed subscription records in GetSubscriptionAsync.
    /// </summary>
    private readonly IRequestService requestService;

    public AzureResourceService(IAzureResourcesClientFactory azureClientFactory, IRequestService requestService, ILog logger)
    {
        this.azureClientFactory = azureClientFactory;
        this.requestService = requestService;
        this.logger = logger;
    }

    public async Task<azureLocation[]> ListLocationsAsync(string subscriptionId)
    {
        var subscription = await GetSubscriptionAsync(subscriptionId);

        // Uses the credentials expanded onto the stored subscription record, not the subscription
        // id, to build the client.
        var credentials = (connectionCredential?)subscription.credentials;
        var client = await azureClientFactory.CreateClientAsync(credentials);
        var locations = await client.Subscriptions.GetByIdAsync(subscription.subscriptionId.ToString()).ListLocations();

        return locations.Select(x => new azureLocation
        {
            id = x.Name,
            displayName = x.DisplayName,
            objectName = x.DisplayName,
            name = x.Name
        }).ToArray();
    }

    /// <summary>
    /// Matches the argument against either the location's name or its display name, ignoring case,
    /// and returns null when neither matches.
    /// </summary>
    public async Task<azureLocation?> GetLocationAsync(string subscriptionId, string name)
    {
        return (await ListLocationsAsync(subscriptionId)).FirstOrDefault(a => a.name.Equals(name, StringComparison.OrdinalIgnoreCase) || a.displayName.Equals(name, StringComparison.OrdinalIgnoreCase));

    }

    public async Task<azureVmSize[]> ListVMSizesAsync(string subscriptionId)
    {
        // Sizes are read from these three regions only, so a size offered only in other regions is
        // never returned.
        var regions = new[] { Region.USEast, Region.USWest, Region.EuropeNorth };

        var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);

        var vmSizesProvider = azureClient.VirtualMachines.Sizes;
        var vmSizes = new ConcurrentDictionary<string, IVirtualMachineSize>();

        // Regions are queried in parallel. A failing region is logged and skipped, so the result
        // can be partial or empty instead of an exception.
        await Task.WhenAll(regions.Select(async x =>
        {
            try
            {
                var sizes = await vmSizesProvider.ListByRegionAsync(x);
                // Keeps sizes from 1 GB to 128 GB of memory. TryAdd keys on the size name, so a
                // size listed in several regions appears once, taken from whichever region
                // answered first.
                foreach (var size in sizes.Where(a => a.MemoryInMB >= 1024 && a.MemoryInMB <= 131072))
                    vmSizes.TryAdd(size.Name, size);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to get VM sizes for subscription {subscriptionId} in region {x.Name}", e);
            }
        }));

        // The memory is converted with integer division, so 1792 MB becomes 1 and 3584 MB becomes
        // 3.
        return vmSizes.Values.Select(x => new azureVmSize
        {
            id = x.Name,
            name = x.Name,
            cpu = x.NumberOfCores,
            ram = x.MemoryInMB / 1024,
            objectName = x.Name
        }).ToArray();
    }

    /// <summary>
    /// Lists subscriptions visible to a user through a refresh token and tenant, without needing a
    /// stored subscription record.
    /// </summary>
    public async Task<azureSubscriptionDesc[]> ListSubscriptionsAsync(string username, string refreshToken, string tenant)
    {
        var client = await azureClientFactory.CreateClientAsync(username, refreshToken, tenant);

        var subscriptions = await client.Subscriptions.ListAsync();

        // The Guid constructor throws a FormatException if a subscription id is not in a GUID
        // format.
        return subscriptions.Select(x => new azureSubscriptionDesc
        {
            id = new Guid(x.SubscriptionId),
            displayName = x.DisplayName
        }).ToArray();
    }

    public async Task<azureStorageAccount[]> ListStorageAccountsAsync(string subscriptionId)
    {
        var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);

        var storageAccounts = await azureClient.StorageAccounts.ListAsync();
        // Fetched once and passed to every account, so each region name maps to its display name
        // without a new lookup per account.
        var locations = azureClient.GetCurrentSubscription().ListLocations();

        // Key retrieval runs concurrently, one task per account.
        var accounts = await Task.WhenAll(storageAccounts.Select(a => AllocateStorageAccountsAsync(a, locations)));

        // Nulls arise only from null accounts, since a key failure still yields an account with
        // null keys.
        return accounts.Where(a => a != null).ToArray()!;
    }

    public async Task<azureStorageAccount?> GetStorageAccountAsync(string subscriptionId, string name)
    {
        var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);

        var accounts = await azureClient.StorageAccounts.ListAsync();
        var locations = azureClient.GetCurrentSubscription().ListLocations();

        var subscriptionAccount = accounts.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // When no account matches the name, null is passed on and AllocateStorageAccountsAsync
        // returns null.
        return await AllocateStorageAccountsAsync(subscriptionAccount!, locations);
    }

    public async Task<CheckNameAvailabilityResult> CheckStorageAccountNameAsync(string subscriptionId, string name)
    {
        var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);

        return await azureClient.StorageAccounts.CheckNameAvailabilityAsync(name);
    }

    /// <summary>
    /// Creates a Standard_LRS account in the group's location and existing group, then maps it like
    /// a listed account, keys included.
    /// </summary>
    public async Task<azureStorageAccount?> CreateStorageAccountsAsync(string subscriptionId, string name, azureResourceGroup group)
    {
        var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
        var account = azureClient.StorageAccounts
            .Define(name)
            .WithRegion(group.location)
            .WithExistingResourceGroup(group.name)
            .WithSku(StorageAccountSkuType.Standard_LRS)
            .Create();

        var locations = azureClient.GetCurrentSubscription().ListLocations();

        return await AllocateStorageAccountsAsync(account, locations);
    }

    /// <summary>
    /// Group locations are mapped to display names, falling back to the raw region name.
    /// </summary>
    public async Task<azureResourceGroup[]> ListResourceGroupsAsync(string subscriptionId)
    {
        var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);

        var resourceGroupList = azureClient.ResourceGroups.List();
        var locations = azureClient.GetCurrentSubscription().ListLocations();

        return resourceGroupList.Select(a => new azureResourceGroup
        {
            id = a.Name,
            name = a.Name,
            location = GetRegionDisplayName(locations, a.RegionName),
            objectName = a.Name
        }).ToArray();
    }

    /// <summary>
    /// Any exception from the lookup, including a missing group, is logged at Info level and turned
    /// into a null result.
    /// </summary>
    public async Task<azureResourceGroup?> GetResourceGroupAsync(string subscriptionId, string name)
    {
        var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);

        try
        {
            var group = await azureClient.ResourceGroups.GetByNameAsync(name);
            if (group != null)
            {
                var locations = azureClient.GetCurrentSubscription().ListLocations();
                return new azureResourceGroup
                {
                    id = group.Name,
                    name = group.Name,
                    location = GetRegionDisplayName(locations, group.RegionName),
                    objectName = group.Name
                };
            }
        }
        catch (Exception e)
        {
            logger.Info($"Unable to find Azure group {name}", e);
        }
        return null;
    }

    /// <summary>
    /// The returned location is the raw region name from Azure, not mapped through
    /// GetRegionDisplayName as in the list and get methods.
    /// </summary>
    public async Task<azureResourceGroup> CreateResourceGroupAsync(string subscriptionId, string name, azureLocation location)
    {
        // Create resource group
        var azureClient = await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId);
        var group = await azureClient.ResourceGroups.Define(name).WithRegion(location.name).CreateAsync();

        return new azureResourceGroup
        {
            id = group.Name,
            name = group.Name,
            location = group.RegionName,
            objectName = group.Name
        };
    }
    
    public async Task DeleteResourceGroupAsync(string subscriptionId, string resourceGroup)
    {
        try
        {            
            logger.Info("Initiate deletion for resource group " + resourceGroup);
            // The Begin call starts the deletion and does not wait for the group to be removed.
            // Errors are logged and rethrown.
            await (await azureClientFactory.CreateSubscriptionClientAsync(subscriptionId)).ResourceGroups.BeginDeleteByNameAsync(resourceGroup);                        
        }
        catch (Exception e)
        {
            logger.Warn("Cannot delete resource group " + resourceGroup, e);
            throw;
        }
    }

    /// <summary>
    /// Accounts whose keys could not be read contribute no shares, because ListAccountFileShares
    /// returns empty for them.
    /// </summary>
    public async Task<azureFileShare[]> ListFileSharesAsync(string subscriptionId)
    {
        var accounts = await ListStorageAccountsAsync(subscriptionId);
        return accounts.SelectMany(a => ListAccountFileShares(a)).ToArray();
    }

    /// <summary>
    /// The listing runs synchronously, and its result is wrapped in a completed task.
    /// </summary>
    public Task<azureFileShare?> GetFileShareByNameAsync(azureStorageAccount account, string name)
    {
        var shares = ListAccountFileShares(account, name);
        return Task.FromResult(shares.FirstOrDefault())!;
    }

    public async Task<azureFileShare?> CreateFileShareAsync(azureStorageAccount account, string name)
    {
        // Takes the first key with a non-null value. An account whose keys failed to load has null
        // keys and ends in the NotFoundException.
        var key = account?.keys?.FirstOrDefault(a => a.value != null);
        if (key == null)
            throw new NotFoundException(Errors.Azure_AccountKeyNotFound, account?.name!);

        // The endpoint suffix is fixed to the public Azure cloud, matching the UNC path that
        // AllocateShare builds.
        var serviceClient = new ShareServiceClient(
            $"DefaultEndpointsProtocol=https;AccountName={account!.name};AccountKey={key.value};EndpointSuffix=core.windows.net"
        );
        // The quota is 5120 GB.
        var share = await serviceClient.CreateShareAsync(name, new ShareCreateOptions
        {
            QuotaInGB = 1024 * 5,
            Metadata = new Dictionary<string, string>
            {
                { "Description", "Daltator Guardian Backup Location" }
            }
        });

        // The result is built from the account and requested name, not from the service response.
        return AllocateShare(account!, name);
    }

    private async Task<azureSubscription> GetSubscriptionAsync(string id)
    {
        // Single quotes are doubled, so an id a'b becomes the filter id eq 'a''b'.
        var filter = $"id eq '{id?.Replace("'", "''")}'";

        // A GUID id also matches the record's cloud subscription id, so callers may pass either
        // the record id or the Azure subscription id.
        if (Guid.TryParse(id, out var cloudSubscriptionId))
            filter += $" or {nameof(azureSubscription.subscriptionId)} eq {cloudSubscriptionId}";

        var subscription = await requestService.GetAsync<azureSubscription>(GraphPath.Build(GraphPath.ManagedSubscriptions, id), options: new QueryOption[] { new FilterOption(filter), new ExpandOption("credentials") });

        // A missing record raises NotFoundException instead of returning null.
        if (subscription == null)
            throw new NotFoundException(Errors.Azure_SubscriptionNotFound, id);

        return subscription;
    }

    /// <summary>
    /// Returns null only for a null account. A failure to read keys is logged, and the account is
    /// still returned with null keys.
    /// </summary>
    public async Task<azureStorageAccount?> AllocateStorageAccountsAsync(IStorageAccount? account, IEnumerable<ILocation>? locations)
    {
        if (account == null)
            return null;

        IReadOnlyList<StorageAccountKey>? keys = null;
        try
        {
            keys = await account.GetKeysAsync();
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to get storage account {account.Name} keys", e);
        }

        return new azureStorageAccount
        {
            id = account.Name,
            resourceGroupName = account.ResourceGroupName,
            name = account.Name,
            location = GetRegionDisplayName(locations, account.RegionName),
            keys = keys?.Select(a => new accessKey { name = a.KeyName, value = a.Value }).ToArray(),
            objectName = account.Name
        };
    }

    /// <summary>
    /// The id is the account id with the share name appended, so account acct1 and share backup
    /// give acct1backup, and the path becomes \\acct1.file.core.windows.net\backup.
    /// </summary>
    private static azureFileShare AllocateShare(azureStorageAccount account, string shareName)
    {
        return new azureFileShare
        {
            id = account.id + shareName,
            name = shareName,
            storageAccountName = account.name,
            path = @$"\\{account.name}.file.core.windows.net\{shareName}"
        };
    }

    /// <summary>
    /// Returns the name unchanged when locations is null or no location's name matches it, ignoring
    /// case.
    /// </summary>
    private static string GetRegionDisplayName(IEnumerable<ILocation>? locations, string name)
    {
        return locations?.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? name;
    }

    /// <summary>
    /// Without a usable non-empty key, returns an empty array instead of throwing.
    /// </summary>
    private azureFileShare[] ListAccountFileShares(azureStorageAccount account, string? nameFilter = null)
    {
        var list = new List<azureFileShare>();

        var key = account.keys?.FirstOrDefault(a => !string.IsNullOrEmpty(a.value));
        if (string.IsNullOrEmpty(key?.value))
            return list.ToArray();

        var serviceClient = new ShareServiceClient(
            $"DefaultEndpointsProtocol=https;AccountName={account.name};AccountKey={key!.value};EndpointSuffix=core.windows.net"
        );

        IEnumerable<ShareItem> shares;
        // With a filter, the service is asked for shares by name prefix. The exact
        // case-insensitive match then drops longer names that share that prefix. In both branches,
        // pages with null values are skipped, and pages are fetched synchronously.
        if (string.IsNullOrEmpty(nameFilter))
            shares = serviceClient.GetShares().AsPages().Where(a => a.Values != null).SelectMany(a => a.Values);
        else
            shares = serviceClient.GetShares(ShareTraits.None, ShareStates.None, nameFilter)
                .AsPages()
                .Where(a => a.Values != null)
                .SelectMany(a => a.Values)
                .Where(a => a.Name.Equals(nameFilter, StringComparison.OrdinalIgnoreCase));

        list.AddRange(shares.Select(a => AllocateShare(account, a.Name)));

        return list.ToArray();
    }
}

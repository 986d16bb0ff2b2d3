/*
 * Provisions AWS S3-backed network storage entries for a managed cloud subscription and for
 * recovery sites, looking up or creating the underlying account and share first. Both public entry
 * points load the subscription through GetSubscriptionAsync and end in AddNetworkStorageAsync,
 * which builds an awsS3Storage record and registers it with the network storage service.
 * CreateStorageAsync holds a named lock for the whole lookup-or-create sequence.
 * CreateSiteStorageAsync instead reuses an existing temporary entry for the same location and
 * retries on name collisions.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using log4net;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Entity = Cyverex.ServiceManager.Schema.Contracts.Models.entity;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using System.ComponentModel.DataAnnotations;
using Microsoft.Azure.Management.Storage.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    /// <summary>
    /// Exposes the same implementation through both the AWS-specific and the general cloud storage
    /// interfaces.
    /// </summary>
    internal class AwsStorageService : IAwsStorageService, ICloudStorageService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        /// <summary>
        /// Resolves regions, accounts and shares. Every call is scoped by the subscription id
        /// loaded from the request service.
        /// </summary>
        private readonly IAwsResourceService cloudResourceService;
        private readonly INetworkStorageService _networkStorageService;
        /// <summary>
        /// Serializes storage creation per subscription and share name within CreateStorageAsync.
        /// </summary>
        private readonly INamedLocker namedLocker;
        private readonly IAwsResourcesClientFactory _cloudClientFactory;
        private readonly IFactory<IStorageClient> _storageClientFactory;

        public AwsStorageService(ILog logger, IRequestService requestService, IAwsResourceService cloudResourceService, INetworkStorageService networkStorageService, 
            IAwsResourcesClientFactory cloudClientFactory, IFactory<IStorageClient> storageClientFactory, INamedLocker namedLocker)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.cloudResourceService = cloudResourceService;
            this.namedLocker = namedLocker;
            _networkStorageService = networkStorageService;
            _cloudClientFactory = cloudClientFactory;
            _storageClientFactory = storageClientFactory;
        }

        public async Task<fileStorage> CreateStorageAsync(string subscriptionId, string region, string storageAccountName, string shareName)
        {
            shareName = shareName ?? "backups";

            if (string.IsNullOrEmpty(storageAccountName))
            {
                // The generated name is built from the UTC year, month, day, hour and minute, so
                // calls within the same minute produce the same name.
                var now = DateTime.UtcNow;
                storageAccountName = $"cgfr{now.Year}{now.Month}{now.Day}{now.Hour}{now.Minute}";
            }

            var subscription = await GetSubscriptionAsync(GraphPath.Build(GraphPath.ManagedSubscriptions, subscriptionId));
            // The lock key combines subscription id and share name, so concurrent requests for the
            // same share wait here instead of racing to create it.
            var locker = await namedLocker.LockAsync("aws_share_" + subscription.id + "_" + shareName);
            try
            {
                cloudLocation targetLocation = null;

                if (!string.IsNullOrEmpty(region))
                {
                    // A region that is supplied but cannot be resolved is rejected, not silently
                    // replaced by the default region.
                    targetLocation = await cloudResourceService.GetLocationAsync(subscription.id, region);

                    if (targetLocation == null)
                    {
                        throw new NotFoundException(Errors.StorageMgmt_AwsRegionNotFound, region);
                    }
                }

                var storageAccount = await cloudResourceService.GetStorageAccountAsync(subscription.id, storageAccountName);

                if (storageAccount == null)
                {
                    var checkStatus = await cloudResourceService.CheckStorageAccountNameAsync(subscription.id, storageAccountName);

                    // Comparing with true rejects both a false and a null availability result.
                    if (checkStatus.IsAvailable != true)
                    {
                        logger.Warn("Storage account name " + storageAccountName + " check failed: " + checkStatus.Message);
                        throw new BadRequestException(checkStatus.Message);
                    }

                    if (targetLocation == null)
                    {
                        // The default region is used only when a new account must be created and
                        // the caller gave no region.
                        targetLocation = await cloudResourceService.GetLocationAsync(subscription.id, Region.USEast.Name.ToString());
                    }

                    var resourceGroup = new azureResourceGroup() { location = targetLocation.name };
                    storageAccount = await cloudResourceService.CreateStorageAccountsAsync(subscription.id, storageAccountName, resourceGroup);
                }
                else if (targetLocation != null && !string.Equals(storageAccount.location, targetLocation.displayName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new BadRequestException(string.Format(Errors.StorageMgmt_AwsS3IncorrectRegion, storageAccount.name, storageAccount.location));
                }

                var share = await cloudResourceService.GetFileShareByNameAsync(storageAccount, shareName);

                if (share == null)
                {
                    share = await cloudResourceService.CreateFileShareAsync(storageAccount, shareName);
                }

                // The credential may be absent or of another type. The null-conditional reads
                // below then pass null, and AddNetworkStorageAsync stores no credential.
                var credential = subscription.credentials.ToDerivedType<passwordCredential>();

                // An existing account with no region given takes its region from the account's own location.
                if (targetLocation == null)
                {
                    targetLocation = await cloudResourceService.GetLocationAsync(subscription.id, storageAccount.location);
                }

                // The share path serves as both name and location. The region falls back to the
                // account's raw location when the lookup above returns nothing. The entry is
                // attached and not temporary.
                return await AddNetworkStorageAsync(subscription, targetLocation?.name ?? storageAccount.location, share.path, share.path, credential?.name, credential?.password, true, false);
            }
            finally
            {
                // Runs on every exit, including the exceptions thrown above, so the named lock is
                // always released.
                locker?.Dispose();
            }
        }

        private async Task<cloudSubscription> GetSubscriptionAsync(string subscriptionPath)
        {
            // The credentials expansion is requested so that CreateStorageAsync can read
            // subscription.credentials from the returned object.
            var subscription = await requestService.TryGetAsync<cloudSubscription>(subscriptionPath, null, new[] { new ExpandOption("credentials") });

            if (subscription == null)
            {
                throw new NotFoundException(Errors.StorageMgmt_AwsAccountNotFound);
            }

            return subscription;
        }

        // Create storage for site
        public async Task<fileStorage> CreateSiteStorageAsync(cloudRecoverySite site, string name, IActionMessages messages)
        {
            // The location is always the account name plus a fixed backups path. This makes it the
            // key both for reusing an entry and for the duplicate search below.
            var storageLocation = "s3://" + site.storageAccountName + "/backups"; // network share location URI

            // Only temporary network entries at exactly this location count as reusable.
            var filter = $"{nameof(fileStorage.location)} eq '{UriHelper.EscapeValue(storageLocation)}' and {nameof(fileStorage.type)} eq '{storageType.network}' and {nameof(fileStorage.temporary)} eq true";
            var tempShare = await requestService.SearchFirstAsync<fileStorage>(GraphPath.Storages, null, new[] { new FilterOption(filter) });

            if (tempShare != null)
            {
                return tempShare;
            }

            // Each attempt runs the overload below. A DuplicateNameException causes another
            // attempt, so up to 30 attempts are made before null is returned.
            for (int i = 0; i < 30; i++)
            {
                try
                {
                    var storage = await CreateSiteStorageAsync(site, name, storageLocation, messages);

                    // The overload returns null when creation failed for reasons other than a name
                    // or location clash. In that case nothing is linked, and null is returned
                    // without retrying.
                    if (storage != null)
                    {
                        await requestService.LinkAsync(GraphPath.Build(site.objectPath, "storage"), storage.objectPath);
                    }

                    return storage;
                }
                catch (Cyverex.ServiceManager.Provider.Contracts.Exceptions.DuplicateNameException)
                {
                    // Sometimes there a a race condition with created resources
                    await Task.Delay(new Random().Next(10, 300));
                }
            }

            return null;
        }

        private async Task<fileStorage> CreateSiteStorageAsync(cloudRecoverySite site, string name, string storageLocation, IActionMessages messages)
        {
            // A fresh unique name is generated on every attempt, from the given name or else the
            // site name.
            name = await requestService.GenerateUniqueNameAsync(GraphPath.Storages, string.Format(Messages.RecoverySite_TempStorageName, name ?? site.name));

            try
            {
                var subscription = await GetSubscriptionAsync(GraphPath.Build(GraphPath.RecoverySites, site.id, "subscription"));

                // Site storage takes its region from the site, carries no access key or secret,
                // and is registered as attached and temporary.
                var tempShare = await AddNetworkStorageAsync(subscription, site.region, name, storageLocation, null, null, true, true);

                await messages.ReportAsync(site, Messages.Forest_RecoverySiteTempStorageAdded, name);

                return tempShare;
            }
            catch (Cyverex.ServiceManager.Provider.Contracts.Exceptions.DuplicateNameException)
            {
                // Rethrown so the retry loop in the public overload can try again with a new name.
                throw;
            }
            catch (Cyverex.ServiceManager.Common.Contracts.Exceptions.ConflictException)
            {
                // A conflict means another entry already holds this location. If that entry is a
                // temporary network entry, it is returned; otherwise the conflict propagates to
                // the caller.
                var filter = $"{nameof(fileStorage.location)} eq '{UriHelper.EscapeValue(storageLocation)}' and {nameof(fileStorage.type)} eq '{storageType.network}' and {nameof(fileStorage.temporary)} eq true";
                var tempShare = await requestService.SearchFirstAsync<fileStorage>(GraphPath.Storages, null, new[] { new FilterOption(filter) });

                if (tempShare != null)
                {
                    return tempShare;
                }

                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported against the site and swallowed, so the method
                // returns null.
                await messages.ReportErrorAsync(site, Messages.Forest_CreatingRecoverySiteTempStorageFailed, name, ex.Message);
            }

            return null;
        }

        private async Task<fileStorage> AddNetworkStorageAsync(cloudSubscription subscription, string region, string name, string location, string accessKey, string secret, bool attach, bool temporary)
        {
            var cloudClient = await _cloudClientFactory.CreateSubscriptionClientAsync(subscription);
            var regionConnection = new AwsRegionalConnection(cloudClient, region);

            // The network storage service validates the location and returns the value used from
            // here on. When no name is given, the location is also used as the name.
            location = await _networkStorageService.ValidateLocationAsync(name ?? location, location);
            name = name ?? location;

            var shareClient = _storageClientFactory.CreateInstance(storageClientType.AwsS3.ToString(), 
                new AwsShareParameters() { Connection = regionConnection });

            // A credential is attached only when both access key and secret are non-empty.
            // Otherwise the entry has none.
            var credential = string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secret) ? null : new passwordCredential()
            {
                name = accessKey,
                password = secret,
                type = credentialType.awsResources
            };

            var storage = new awsS3Storage()
            {
                name = name,
                location = location,
                path = location,
                serverName = new Uri(location).Host + ".s3.amazonaws.com",
                temporary = temporary,
                subscriptionId = subscription.id,
                region = region,
                credential = credential
            };

            // The attach flag is passed through unchanged. The method then returns the locally
            // built record.
            await _networkStorageService.CreateStorageAsync(storage, shareClient, attach);       

            return storage;
        }
    }
}

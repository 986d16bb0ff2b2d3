/*
 * Maps AWS onto the service manager's cloud-resource contract: regions act as locations, EC2
 * instance types as VM sizes, the account as a subscription, S3 buckets as storage accounts,
 * top-level bucket folders as file shares and CloudFormation stacks as resource groups. Each
 * public call gets a fresh connection from the client factory, either from stored subscription
 * credentials or from a subscription id. Calls tied to a region wrap that connection in a regional
 * connection. Listings fan out over regions, buckets or folders and convert each AWS object into
 * the contract model, and several lookups turn failures into null instead of throwing.
 */
using Amazon;
using Amazon.CloudFormation.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Filter = Amazon.EC2.Model.Filter;
using static Amazon.RegionEndpoint;
using Amazon.Runtime;
using Amazon.S3.Model;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using MoreLinq;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    using Cyverex.ServiceManager.Common.Contracts.Extensions;
    internal class AwsResourceService :
        IAwsResourceService
    {
        private readonly log4net.ILog logger;
        /// <summary>
        /// Every method that talks to AWS asks this factory for a connection on each call, and none
        /// is cached in the instance.
        /// </summary>
        private readonly IAwsResourcesClientFactory awsClientFactory;
        /// <summary>
        /// Used only by GetSubscriptionAsync, to load a subscription record together with its
        /// credentials.
        /// </summary>
        private readonly IRequestService requestService;

        public AwsResourceService(
            IAwsResourcesClientFactory awsClientFactory,
            IRequestService requestService,
            log4net.ILog logger)
        {
            this.awsClientFactory = awsClientFactory;
            this.requestService = requestService;
            this.logger = logger;
        }

        #region ICloudResourceService

        public async Task<cloudLocation[]> ListLocationsAsync(string subscriptionId)
        {
            // Location listing needs the stored credentials, so an unknown id ends here with a
            // NotFoundException.
            var subscription = await this.GetSubscriptionAsync(subscriptionId);
            var connection = await this.awsClientFactory.CreateClientAsync(subscription.credentials);
            // The region list is fetched through us-east-1 as a fixed endpoint, whatever region
            // the caller cares about.
            var regionalConnection = new AwsRegionalConnection(connection, USEast1.SystemName);
            var ec2Client = regionalConnection.CreateEC2Client();
            // With AllRegions false, EC2 returns only the regions enabled for the account, so
            // opt-in regions that are not enabled are left out.
            var regions = await ec2Client.DescribeRegionsAsync(
                new DescribeRegionsRequest
                {
                    AllRegions = false
                });
            // All four name fields get the region system name, for example "eu-west-1".
            return regions.Regions
                .Select(x => RegionEndpoint.GetBySystemName(x.RegionName))
                .Select(x => new cloudLocation
                {
                    id = x.SystemName,
                    displayName = x.SystemName,
                    objectName = x.SystemName,
                    name = x.SystemName
                })
                .ToArray();
        }

        public async Task<cloudLocation> GetLocationAsync(string subscriptionId, string name)
        {
            var locs = await this.ListLocationsAsync(subscriptionId);
            // Both compared fields hold the system name, so this is a case-insensitive match on
            // it: "US-EAST-1" finds "us-east-1". Returns null when no enabled region matches.
            return locs.FirstOrDefault(a =>
                a.name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || a.displayName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public async Task<cloudVmSize[]> ListVMSizesAsync(string subscriptionId)
        {
            // Only these three regions are sampled, so an instance type offered in none of them
            // never appears in the result.
            var regions = new[]
            {
                USEast1,
                USWest1,
                EUNorth1
            };
            var connection = await this.awsClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var vmSizes = new ConcurrentDictionary<string, InstanceTypeInfo>();
            // The regions are queried in parallel, which is why a concurrent dictionary collects
            // the results; TryAdd keeps the first copy seen, so a type found in several regions
            // yields one entry.
            await Task.WhenAll(regions.Select(async region =>
            {
                try
                {
                    var ec2Client = connection.CreateEC2Client(region);
                    await foreach (var infoSize in ec2Client.Paginators.DescribeInstanceTypes(new DescribeInstanceTypesRequest
                    {
                        Filters = new List<Filter>
                        {
                            new()
                            {
                                // This server-side memory filter only narrows the listing, and
                                // IsValidSize applies the exact bounds to each returned type.
                                Name = "memory-info.size-in-mib",
                                Values = new List<string>
                                {
                                    "????",
                                    "?????",
                                    "13????"
                                }
                            },
                            new()
                            {
                                Name = "processor-info.supported-architecture",
                                Values = new List<string>
                                {
                                    "x86_64"
                                }
                            }
                        }
                    }).InstanceTypes)
                    {
                        if (IsValidSize(infoSize))
                        {
                            vmSizes.TryAdd(infoSize.InstanceType, infoSize);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing region is only logged, so the sizes from the other regions are
                    // still returned, and the array is empty if all three fail.
                    logger.Warn($"Failed to get VM sizes for subscription {subscriptionId} in region {region.SystemName}", ex);
                }
            }));
            // Conversion uses integer division, so 1536 MiB gives a ram of 1; cpu is 0 when the
            // type reports no default vCPU count.
            return vmSizes.Values
                .Select(x => new cloudVmSize
                {
                    id = x.InstanceType,
                    name = x.InstanceType,
                    cpu = x.VCpuInfo.DefaultVCpus.GetValueOrDefault(),
                    ram = (int)(x.MemoryInfo.SizeInMiB / 1024L),
                    objectName = x.InstanceType
                })
                .ToArray();
        }

        public async Task<cloudSubscriptionDesc[]> ListSubscriptionsAsync(string username, string refreshToken, string tenant)
        {
            // The refresh token is passed as the password of a password credential, with the
            // username as its name.
            var connection = await this.awsClientFactory.CreateClientAsync(new passwordCredential
            {
                name = username,
                password = refreshToken
            });
            var account = await connection.GetAccountIdAsync();
            List<string> aliases = null;
            // A failure to read aliases is not fatal; the account id is used as the display name
            // instead.
            try
            {
                aliases = await connection.GetAccountAliasesAsync();
            }
            catch(Exception ex)
            {
                logger.Warn("Failed to get account aliases", ex);
            }

            // The result always has exactly one entry: the account, shown under its first alias if
            // it has one.
            var acc = new cloudSubscriptionDesc
            {
                id = account,
                displayName = aliases?.FirstOrDefault() ?? account
            };
            return new[] { acc };
        }

        public async Task<azureStorageAccount[]> ListStorageAccountsAsync(string subscriptionId)
        {
            var connection = await awsClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var s3Client = connection.CreateS3Client();
            var buckets = await s3Client.ListBucketsAsync();
            // Buckets are examined in parallel through GetStorageAccountAsync, and any bucket
            // whose lookup fails comes back as null and is dropped below.
            var accounts = await Task.WhenAll(
                buckets.Buckets.Select(
                    x => GetStorageAccountAsync(subscriptionId, x.BucketName)));
            return accounts
                .Where(x => x != null)
                .ToArray();
        }

        public async Task<azureStorageAccount> GetStorageAccountAsync(string subscriptionId, string name)
        {
            var connection = await awsClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var s3Client = connection.CreateS3Client();
            try
            {
                var loc = await s3Client.GetBucketLocationAsync(new GetBucketLocationRequest {
                    BucketName = name
                });
                // An empty location constraint is how S3 reports us-east-1, so that region is
                // filled in.
                var region = !string.IsNullOrEmpty(loc.Location.Value) ? loc.Location.Value : USEast1.SystemName;

                // A failure here, as with the location call, lands in the catch below and makes
                // the whole lookup return null.
                var tags = await s3Client.GetBucketTaggingAsync(
                    new GetBucketTaggingRequest
                    {
                        BucketName = name
                    });
                // The resource group is taken from the tag that CreateStorageAccountsAsync writes,
                // with the key compared case-insensitively; it is null when the tag is absent.
                var resourceGroupTag = tags.TagSet?.FirstOrDefault(x => x.Key.Equals("ResourceGroup", StringComparison.InvariantCultureIgnoreCase));

                return new azureStorageAccount
                {
                    id = name,
                    resourceGroupName = resourceGroupTag?.Value,
                    name = name,
                    location = region,
                    objectName = name,
                    managedSystemId = subscriptionId
                };
            }
            catch(Exception)
            {
                // Every exception is swallowed, and callers read null as meaning there is no
                // usable bucket with this name.
                return null;
            }
        }

        public async Task<ICheckNameAvailabilityResult> CheckStorageAccountNameAsync(string subscriptionId, string name)
        {
            try
            {
                var acct = await this.GetStorageAccountAsync(subscriptionId, name);
                // Availability is built from whether the bucket lookup found a bucket; an
                // exception becomes a result carrying its message.
                return new AwsCheckNameAvailabilityResultFacade(acct != null);
            }
            catch (Exception ex)
            {
                return new AwsCheckNameAvailabilityResultFacade(ex.Message);
            }
        }

        public async Task<azureStorageAccount> CreateStorageAccountsAsync(string subscriptionId, string name, azureResourceGroup group)
        {
            var connection = await this.awsClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            // The bucket is created in the resource group's region.
            var regionalConnection = new AwsRegionalConnection(connection, group.location);
            var s3Client = regionalConnection.CreateS3Client();
            // We use S3 for storage accounts as it's the closest analog available for AWS.
            await s3Client.PutBucketAsync(
                new PutBucketRequest
                {
                    BucketName = name
                });
            // A fixed product tag is always added, and the ResourceGroup tag only when the group
            // has a name.
            var tags = new List<Amazon.S3.Model.Tag>
            {
                new Amazon.S3.Model.Tag
                {
                    Key = "DaltatorProduct",
                    Value = "Guardian"
                }
            };
            if(!string.IsNullOrEmpty(group.name))
            {
                tags.Add(new Amazon.S3.Model.Tag
                {
                    Key = "ResourceGroup",
                    Value = group.name
                });
            }
            // PutBucketTagging replaces the bucket's whole tag set with this list.
            await s3Client.PutBucketTaggingAsync(
                new PutBucketTaggingRequest
                {
                    BucketName = name,
                    TagSet = tags
                });
            return new azureStorageAccount
            {
                id = name,
                resourceGroupName = group.name,
                name = name,
                location = group.location,
                objectName = name,
                managedSystemId = subscriptionId
            };
        }

        /// <summary>
        /// An AWS site's resource group is its CloudFormation stack, so the groups are the stacks of every enabled
        /// region, named as GetResourceGroupAsync names them.
        /// </summary>
        public async Task<azureResourceGroup[]> ListResourceGroupsAsync(string subscriptionId)
        {
            var connection = await this.awsClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var groups = new List<azureResourceGroup>();
            foreach (var location in await this.ListLocationsAsync(subscriptionId))
            {
                // Regions are handled one after another, and each region's stack listing is paged
                // through to the end before the next region starts.
                var stacks = await new AwsRegionalConnection(connection, location.name).CreateCloudFormationClient().Paginators
                    .DescribeStacks(new DescribeStacksRequest())
                    .Stacks
                    .ToListAsync();
                groups.AddRange(stacks.Select(x => new azureResourceGroup
                {
                    id = x.StackName,
                    name = x.StackName,
                    location = location.name,
                    objectName = x.StackName
                }));
            }
            return groups.ToArray();
        }

        /// <summary>
        /// The stack that holds an AWS site's resources is created by the site deployment from its template, so the
        /// group is only named here.
        /// </summary>
        public Task<azureResourceGroup> CreateResourceGroupAsync(string subscriptionId, string name, cloudLocation location)
        {
            return Task.FromResult(new azureResourceGroup
            {
                id = name,
                name = name,
                location = location.name,
                objectName = name
            });
        }

        /// <summary>
        /// Looks up one stack by name in the given region and returns it as a resource group
        /// located in that region.
        /// </summary>
        public async Task<azureResourceGroup> GetResourceGroupAsync(string subscriptionId, string region, string name)
        {
            var connection = await this.awsClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var regionalConnection = new AwsRegionalConnection(connection, region);
            var cloudFormationClient = regionalConnection.CreateCloudFormationClient();
            try
            {
                // The paginator goes through every page of the describe call, and only the first
                // stack found is mapped.
                var stacks = await cloudFormationClient.Paginators.DescribeStacks(
                    new DescribeStacksRequest
                    {
                        StackName = name
                    })
                    .Stacks
                    .ToListAsync();
                return stacks
                    .Select(x => new azureResourceGroup
                    {
                        id = x.StackName,
                        name = x.StackName,
                        location = region,
                        objectName = x.StackName
                    })
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Any exception is logged at info level and the method returns null, so a missing
                // stack and a failed call look the same to callers.
                logger.Info($"Unable to find CF stack {name}", ex);
            }
            return null;
        }

        /// <summary>
        /// Starts deletion of the named stack in the given region.
        /// </summary>
        public async Task DeleteResourceGroupAsync(string subscriptionId, string region, string name)
        {
            try
            {
                logger.Info($"Initiate deletion for resource group {name}");
                var conn = await this.awsClientFactory.CreateSubscriptionClientAsync(subscriptionId);
                var regionalConn = new AwsRegionalConnection(conn, region);
                await regionalConn.CreateCloudFormationClient().DeleteStackAsync(new DeleteStackRequest
                {
                    StackName = name
                });
            }
            catch (Exception ex)
            {
                logger.Warn($"Cannot delete CF stack {name}", ex);
                // Unlike the lookups, deletion errors are rethrown after logging, so the caller
                // sees the failure.
                throw;
            }
        }

        public async Task<cloudFileShare[]> ListFileSharesAsync(string subscriptionId)
        {
            var accounts = await this.ListStorageAccountsAsync(subscriptionId);
            // The folders of every bucket are listed in parallel, and the per-bucket arrays are
            // flattened into one.
            return (await Task.WhenAll(accounts.Select(a => ListAccountFileShares(a))))
                .SelectMany(a => a)
                .ToArray();
        }

        public async Task<cloudFileShare> GetFileShareByNameAsync(azureStorageAccount account, string name)
        {
            // The name is passed as a filter, so the result is the exact case-insensitive match or
            // null.
            var shares = await this.ListAccountFileShares(account, name);
            return shares.FirstOrDefault();
        }

        public async Task<cloudFileShare> CreateFileShareAsync(azureStorageAccount account, string name)
        {
            var subscriptionId = account.managedSystemId;
            var connection = await this.awsClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var regionalConnection = new AwsRegionalConnection(connection, account.location);
            var s3Client = regionalConnection.CreateS3Client();
            // A zero-byte object whose key ends in a slash acts as a folder marker, and the
            // delimiter listing later reports it as a common prefix; "backups" becomes the key
            // "backups/".
            await s3Client.PutObjectAsync(
                new PutObjectRequest
                {
                    BucketName = account.name,
                    Key = name + "/",
                    ContentBody = ""
                });
            return AllocateShare(account, name);
        }
        #endregion

        #region Private
        private async Task<cloudSubscription> GetSubscriptionAsync(string id)
        {
            // Single quotes are doubled so the id can sit inside a quoted filter literal: "a'b"
            // becomes "a''b".
            var escapedId = id?.Replace("'", "''");
            // A record matches on either its entity id or its subscriptionId, and the credentials
            // are expanded so connections can be built from them.
            var filter = $"{nameof(entity.id)} eq '{escapedId}' or {nameof(cloudSubscription.subscriptionId)} eq '{escapedId}'";
            var subscription = await requestService.GetAsync<cloudSubscription>(
                GraphPath.Build(GraphPath.ManagedSubscriptions, id),
                null,
                new QueryOption[] {new FilterOption(filter), new ExpandOption(nameof(cloudSubscription.credentials))});
            // A missing subscription is reported as an AWS account that was not found.
            if (subscription == null)
            {
                throw new NotFoundException(Errors.Aws_AccountNotFound, id);
            }
            return subscription;
        }
        #endregion

        #region Static
        internal static bool IsValidSize(InstanceTypeInfo size)
        {
            // Both bounds are inclusive: 512 MiB is rejected, while 1024 and 131072 MiB are
            // accepted.
            const long minMemory = 1024; // MBs
            const long maxMemory = 128 * 1024; // MBs
            return size.MemoryInfo.SizeInMiB >= minMemory
                && size.MemoryInfo.SizeInMiB <= maxMemory;
        }
        #endregion

        private static cloudFileShare AllocateShare(azureStorageAccount account, string shareName)
        {
            return new cloudFileShare
            {
                id = account.id + shareName,
                name = shareName,
                storageAccountName = account.name,
                path = $"s3://{account.name}/{shareName}"
            };
        }
        /// <summary>
        /// Lists a bucket's top-level folders as file shares, optionally narrowed to a single name.
        /// </summary>
        private async Task<cloudFileShare[]> ListAccountFileShares(azureStorageAccount account, string nameFilter = null)
        {
            var subscriptionId = account.managedSystemId;
            var connection = await this.awsClientFactory.CreateSubscriptionClientAsync(subscriptionId);
            var regionalConnection = new AwsRegionalConnection(connection, account.location);
            var s3Client = regionalConnection.CreateS3Client();
            // With "/" as delimiter, S3 groups keys into top-level folders and returns them as
            // common prefixes rather than returning every object.
            var listObjectsRequest = new ListObjectsRequest
            {
                BucketName = account.name,
                Delimiter = "/"
            };
            if (nameFilter != null)
            {
                // The prefix narrows the listing on the server, but it also lets through longer
                // names that begin with the filter.
                listObjectsRequest.Prefix = nameFilter;
            }
            var prefixes = await s3Client.Paginators.ListObjects(listObjectsRequest).CommonPrefixes
                .ToListAsync();
            // Trailing slashes are removed before the exact comparison: with filter "logs", the
            // prefixes "logs/" and "logs2/" become "logs" and "logs2", and only "logs" is kept.
            return prefixes
                .Select(x => x.TrimEnd('/'))
                .Where(x => nameFilter == null || x.Equals(nameFilter, StringComparison.InvariantCultureIgnoreCase))
                .Select(x => AllocateShare(account, x))
                .ToArray();
        }

        #region Dynamics
        public Task<string> GenerateSitePortalLinkAsync(GraphObject recoverySite)
        {
            // Both values are read from the recovery site object, with the stack name stored under
            // resourceGroup.
            var resourceGroupName = recoverySite.Get<string>("resourceGroup");
            var region = recoverySite.Get<string>("region");
            // The link opens the CloudFormation stacks page of the site's region, filtered by the
            // stack name.
            var consoleLink = $"https://{region}.console.aws.amazon.com/cloudformation/home?region={region}#/stacks?filteringText={resourceGroupName}";
            var name = Messages.RecoverySite_OpenInAWSConsole;
            // The anchor opens in a new tab and is labelled with the localized console message.
            return Task.FromResult($"<a target=\"_blank\" href=\"{consoleLink}\">{name}</a>");
        }
        #endregion
    }
}

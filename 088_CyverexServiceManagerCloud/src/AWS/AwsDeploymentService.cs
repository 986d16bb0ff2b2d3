/*
 * Deploys and runs an AWS recovery site with CloudFormation and EC2. DeployRecoverySiteAsync
 * tracks the site's deployment status around DeployAsync. DeployAsync splits the site's address
 * range into subnets, picks an availability zone and a relay instance size, and builds one stack
 * parameter per machine. It then expands the template's loop markers, creates or updates the stack
 * and polls it, uploading the relay archive to the stack's bucket along the way. When the stack
 * finishes, its outputs and the machines it finds are written back to the site, and the relay
 * connection string is registered for listening. Agents are then installed on machines that are
 * running. Start, shutdown, power-state and delete operations reload the site and its subscription
 * and find machines by instance id and by name.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Amazon;
using Amazon.CloudFormation;
using Amazon.CloudFormation.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.S3;
using Amazon.S3.Transfer;
using log4net;
using Microsoft.Azure.Relay.AspNetCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using PowerState = Microsoft.Azure.Management.Compute.Fluent.PowerState;
using Tag = Amazon.CloudFormation.Model.Tag;
using IExecutionContextService = Cyverex.ServiceManager.Service.Contracts.IExecutionContextService;
using Filter = Amazon.EC2.Model.Filter;
using LocationType = Amazon.EC2.LocationType;

namespace Cyverex.ServiceManager.Cloud.AWS;
using Cyverex.ServiceManager.Common.Contracts.Extensions;

internal class AwsDeploymentService : IAwsDeploymentService
{
    /// <summary>
    /// Group 1 captures any run of backslashes directly before a double quote and group 2 the quote
    /// itself, so EscapeCmdlineParameter can double the run and escape the quote in one
    /// replacement.
    /// </summary>
    private static readonly Regex _quotesRegex = new("(\\\\*)(\")");
    /// <summary>
    /// Matches the run of backslashes at the very end of a value, which EscapeCmdlineParameter
    /// doubles separately because no quote follows it inside the value.
    /// </summary>
    private static readonly Regex _lastSlashesRegex = new("(\\\\+)$");
    private readonly ILog _logger;
    private readonly IOptions<CloudRelayOptions> _relayOptions;
    private readonly IAwsResourcesClientFactory _cloudClientFactory;
    private readonly IRequestService _requestService;
    private readonly IAwsResourceService _cloudResourceService;
    private readonly IFactory<IAwsVMImageMapper> _vmImageMapperFactory;
    private readonly IAwsSettingsLoader _cloudSettingsLoader;
    private readonly IAwsAgentManagementService _cloudAgentManagement;
    private readonly IExecutionContextService _executionContextService;
    private readonly IMessagesService _messageService;
    /// <summary>
    /// Seeded from a fresh Guid hash. FindAppropriateAZAsync uses it to pick one zone at random
    /// when several zones offer every required instance type.
    /// </summary>
    private readonly Random _randomGenerator = new(Guid.NewGuid().GetHashCode());
    /// <summary>
    /// Loaded lazily on the first ValidateSiteProperties call and reused for every later call on
    /// this instance.
    /// </summary>
    private VMSettings? _cloudVMSettings;
    private readonly string _relayServerPath;
    private readonly IPasswordGenerator _passwordGenerator;
    /// <summary>
    /// Stack statuses at which WaitDeployment stops polling and fails the deployment. These include
    /// DELETE_COMPLETE and the update rollback states, so a failed update also ends the wait.
    /// </summary>
    private static readonly HashSet<string> _stackFailedStatuses = new()
    {
        StackStatus.CREATE_FAILED.Value,
        StackStatus.DELETE_COMPLETE.Value,
        StackStatus.DELETE_FAILED.Value,
        StackStatus.ROLLBACK_COMPLETE.Value,
        StackStatus.ROLLBACK_FAILED.Value,
        StackStatus.UPDATE_FAILED.Value,
        StackStatus.UPDATE_ROLLBACK_COMPLETE.Value,
        StackStatus.UPDATE_ROLLBACK_FAILED.Value
    };
    /// <summary>
    /// Subset of the failed statuses that come from creating a stack. Only for these does
    /// WaitDeployment delete the stack before throwing; a failed update leaves the stack in place.
    /// </summary>
    private static readonly HashSet<string> _stackFailedCreationStatuses = new()
    {
        StackStatus.CREATE_FAILED.Value,
        StackStatus.DELETE_COMPLETE.Value,
        StackStatus.DELETE_FAILED.Value,
        StackStatus.ROLLBACK_COMPLETE.Value,
        StackStatus.ROLLBACK_FAILED.Value
    };
    /// <summary>
    /// Stack statuses at which WaitDeployment stops polling and turns the stack outputs into the
    /// deployment result JSON.
    /// </summary>
    private static readonly HashSet<string> _stackSuccessStatuses = new()
    {
        StackStatus.CREATE_COMPLETE.Value,
        StackStatus.UPDATE_COMPLETE.Value
    };
    /// <summary>
    /// Resource event statuses whose non-empty reasons WaitDeployment reports as errors when the
    /// stack fails.
    /// </summary>
    private static readonly HashSet<string> _resourceFailedStatuses = new()
    {
        ResourceStatus.CREATE_FAILED.Value,
        ResourceStatus.DELETE_FAILED.Value,
        ResourceStatus.IMPORT_FAILED.Value,
        ResourceStatus.IMPORT_ROLLBACK_FAILED.Value,
        ResourceStatus.ROLLBACK_FAILED.Value,
        ResourceStatus.UPDATE_FAILED.Value,
        ResourceStatus.UPDATE_ROLLBACK_FAILED.Value
    };

    public AwsDeploymentService(IExecutionContextService executionContextService, IAwsAgentManagementService cloudAgentManagement, IOptions<CloudRelayOptions> relayOptions, IAwsResourcesClientFactory cloudClientFactory, IRequestService requestService, IAwsResourceService cloudResourceService, IFactory<IAwsVMImageMapper> vmImageMapperFactory, IAwsSettingsLoader cloudSettingsLoader, IMessagesService messageService, IPasswordGenerator passwordGenerator, ILog logger)
    {
        _cloudAgentManagement = cloudAgentManagement;
        _relayOptions = relayOptions;
        _cloudClientFactory = cloudClientFactory;
        _requestService = requestService;
        _cloudResourceService = cloudResourceService;
        _logger = logger;
        _vmImageMapperFactory = vmImageMapperFactory;
        _cloudSettingsLoader = cloudSettingsLoader;
        _executionContextService = executionContextService;
        _messageService = messageService;
        _passwordGenerator = passwordGenerator;
        var executingAssembly = Assembly.GetExecutingAssembly();
        // Resolves the relay archive relative to the folder of the running assembly.
        // UploadRelayBinaryToS3 later uploads this file under its file name, so the path must
        // exist once a deployment reaches the upload step.
        _relayServerPath = Path.Combine(Path.GetDirectoryName(executingAssembly.Location)!, "agents/relayServer.tar.gz");
    }

    public Task<string> GetGrantConsentUrlAsync(string accountName, string appUrl)
    {
        // AWS has no consent URL flow here, so this member always throws.
        throw new NotSupportedException();
    }

    private static (string vmsSubnet, string bastionSubnet) GetSubnetRanges(string vnetRange)
    {
        var parsed = IpAddressHelper.SplitRange(vnetRange);
        var vnetAddress = parsed.Address;
        var vnetPrefix = parsed.Prefix;
        var network = IpAddressHelper.ToUInt32IpAddress(vnetAddress);
        var vmsOffset = 0u;
        var vmsPrefix = vnetPrefix + 1;
        var bastionOffset = 1u << (32 - vnetPrefix - 1);
        var bastionPrefix = 26;
        var vmsSubnet = $"{IpAddressHelper.FromUInt32IpAddress(network | vmsOffset)}/{vmsPrefix}";
        var bastionSubnet = $"{IpAddressHelper.FromUInt32IpAddress(network | bastionOffset)}/{bastionPrefix}";
        return (vmsSubnet, bastionSubnet);
    }

    /// <summary>
    /// Sets the status to inProgress before the deployment and to completed after it, or to failed
    /// if any step throws. The exception is then logged and rethrown.
    /// UpdateSiteDeploymentStatusAsync swallows its own errors, so a failed status write never
    /// hides the deployment's own outcome.
    /// </summary>
    public async Task<cloudRecoverySite> DeployRecoverySiteAsync(cloudRecoverySite site, failedSiteAction failureAction, CancellationToken cancellationToken, IActionMessages? messages)
    {
        try
        {
            var msgPath = GraphPath.Build(site.objectPath, "deploymentMessages");
            // Unlinks any messages at the site's deploymentMessages path before linking this run's
            // messages to the same path. The new link wraps the caller's messages, or the
            // execution context's messages when none are passed.
            await _messageService.UnlinkMessagesAsync(msgPath);
            messages = _messageService.CreateLinkedMessages(messages ?? GetContextMessages(), msgPath);
            await UpdateSiteDeploymentStatusAsync(site, cloudSiteDeploymentStatus.inProgress);
            var result = await DeployAsync(site, cancellationToken, messages);
            await UpdateSiteDeploymentStatusAsync(site, cloudSiteDeploymentStatus.completed);
            return result;
        }
        catch (Exception e)
        {
            await UpdateSiteDeploymentStatusAsync(site, cloudSiteDeploymentStatus.failed);
            _logger.Error($"Failed to deploy site {site}", e);
            throw;
        }
    }

    private async Task<cloudRecoverySite> DeployAsync(cloudRecoverySite site, CancellationToken cancellationToken, IActionMessages? messages)
    {
        // The site's resource group name is used as the CloudFormation stack name throughout,
        // including for deletion and the stack lookups by name.
        var deploymentName = site.resourceGroup;
        var connection = await GetConnectionAsync(site);
        var (subnetDefault, subnetBastion) = GetSubnetRanges(site.vnetAddresses);
        var ec2Client = connection.CreateEC2Client();
        var relayImage = await GetRelayConfigurationAsync(ec2Client, cancellationToken);
        var settings = await _cloudSettingsLoader.GetAwsVMSettingsAsync();
        // Configured relay sizes are tried in order, with the site's own VM size appended as the
        // last fallback. relaySize starts as the first entry and is kept if no later check picks
        // another.
        var relayVMSizes = settings.relayVMSizes.Append(site.vmSize).ToArray();
        var relaySize = relayVMSizes.First();
        // With no zone chosen yet, the search picks both the zone and the relay size. With a zone
        // already set, the first relay size offered in that zone is taken; if none is offered,
        // relaySize stays as the first configured size.
        if (string.IsNullOrEmpty(site.availabilityZone))
        {
            (site.availabilityZone, relaySize) = await FindAppropriateAZAsync(ec2Client, relayVMSizes, site, messages, cancellationToken);
        }
        else
        {
            foreach (var size in relayVMSizes)
            {
                if (await IsVMSizeInAZAsync(ec2Client, site.availabilityZone, size, cancellationToken))
                {
                    relaySize = size;
                    break;
                }
            }
        }
        // The admin name and password go through EscapeCmdlineParameter before being handed to the
        // template. The VM and relay ranges come from GetSubnetRanges, and relayAMI takes the sku
        // of the image mapped for "relay".
        var parameters = new List<Parameter>
        {
            new() { ParameterKey = "vnetIpRange", ParameterValue = site.vnetAddresses },
            new() { ParameterKey = "adminUserName", ParameterValue = EscapeCmdlineParameter(site.adminUserName) },
            new() { ParameterKey = "adminPassword", ParameterValue = EscapeCmdlineParameter(site.adminPassword) },
            new() { ParameterKey = "deployVmPublicIp", ParameterValue = site.deployVmPublicIp ? "true" : "false" },
            new() { ParameterKey = "subnetDefaultIpRange", ParameterValue = subnetDefault },
            new() { ParameterKey = "subnetRelayIpRange", ParameterValue = subnetBastion },
            new() { ParameterKey = "relayAMI", ParameterValue = relayImage.sku },
            new() { ParameterKey = "relaySize", ParameterValue = relaySize },
            new() { ParameterKey = "availabilityZone", ParameterValue = site.availabilityZone }
        };
        var virtualMachines = await PrepareVMsList(ec2Client, site.deployedMachines, site.deploymentResult, subnetDefault, cancellationToken);
        parameters.AddRange(virtualMachines.Select((x, i) => new Parameter
        {
            ParameterKey = $"vm{i}",
            ParameterValue = $"{x.name}|{x.size}|{x.image.sku}|{x.ipAddress}"
        }));
        var templateContent = await _cloudSettingsLoader.LoadDeploymentTemplateAsync();
        // The "vm" loop in the template is repeated once per machine, so each vmN parameter has a
        // matching template block. Zero machines remove the block entirely.
        templateContent = PreprocessTemplate(templateContent, new Dictionary<string, int> { { "vm", virtualMachines.Length } });
        _logger.Info("Deploying AWS resources");
        cancellationToken.ThrowIfCancellationRequested();
        await messages.ReportAsync(site, Messages.RecoverySite_ResourcesDeploying);
        var cfClient = connection.CreateCloudFormationClient();
        // The returned id is the ClientRequestToken of this create or update. WaitDeployment uses
        // it to report only this run's failed events.
        var deploymentId = await StartDeploymentAsync(cfClient, deploymentName, templateContent, parameters, settings.resourceTags, site, cancellationToken, messages);
        var deployment = await WaitDeployment(cfClient, connection, deploymentName, deploymentId, site, messages, cancellationToken);
        await messages.ReportAsync(site, Messages.RecoverySite_ResourcesDeployed);
        // The output JSON and the chosen zone are persisted as soon as the stack succeeds. A later
        // PrepareVMsList call reads this deploymentResult to reserve addresses already used in the
        // VM subnet.
        await UpdateSiteAsync(site, new awsRecoverySite
        {
            deploymentResult = deployment,
            availabilityZone = site.availabilityZone
        });
        var output = deployment.GetDeploymentOutput();
        var machines = await GetMachinesAsync(connection, site, output, messages, cancellationToken);
        var subscriptionId = await connection.GetAccountIdAsync();
        // Builds the site's machine records from what the cloud reports. Operating system,
        // original DC name and forceLargeDisk come from the configured machine with the same name,
        // compared without regard to case; with no match, the first two stay null and
        // forceLargeDisk is false.
        var vms = machines.Select(vm =>
        {
            var configuredVm = site.deployedMachines?.FirstOrDefault(x => x.name.Equals(vm.Name, StringComparison.InvariantCultureIgnoreCase));
            return new cloudVirtualMachine()
            {
                name = vm.Name,
                vmId = vm.VMId,
                computerName = vm.ComputerName,
                size = vm.Size,
                resourceGroup = vm.ResourceGroupName,
                subscriptionId = subscriptionId,
                publicIpAddresses = vm.PublicIPAddresses,
                internalIpAddresses = vm.PrivateIPAddresses,
                operatingSystem = configuredVm?.operatingSystem,
                originalDcName = configuredVm?.originalDcName,
                forceLargeDisk = configuredVm?.forceLargeDisk ?? false
            };
        }).ToArray();
        // Setting lastDeployedDateTime here switches StartDeploymentAsync to the update path on
        // the next deployment of this site.
        await UpdateSiteAsync(site, new awsRecoverySite
        {
            lastDeployedDateTime = DateTime.UtcNow,
            relayConnectionString = output?.relayConnectionString,
            storageAccountName = output?.storageAccountName,
            storageAccountKey = output?.storageAccountKey,
            deployedMachines = vms
        });
        _logger.Info("Listen for relay endpoint");
        // Adds the relay connection string to the relay listener's URL prefixes before agents are
        // installed.
        await ListenRelayAsync(output.relayConnectionString);
        await messages.ReportAsync(site, Messages.RecoverySite_RelayListening);
        cancellationToken.ThrowIfCancellationRequested();
        _logger.Info("Installing agents on VMs");
        // Waits concurrently for every machine to leave the Starting state. Machines that end up
        // neither running nor starting come back as null and are left out of agent installation.
        var results = await Task.WhenAll(machines.Select(vm => TryWaitForMachineStartAsync(vm, cancellationToken)));
        var tasks = results.Where(vm => vm != null);
        if (tasks.Any())
        {
            await _cloudAgentManagement.InstallAgentsAsync(tasks, site, messages, cancellationToken);
        }

        return site;
    }

    private static string EscapeCmdlineParameter(string value)
    {
        // Example: a"b becomes a\"b, and a\"b becomes a\\\"b, because the backslash run before a
        // quote is doubled and one more backslash escapes the quote.
        var prependSlashes = _quotesRegex.Replace(value, "$1$1\\$2");
        // Trailing backslashes are doubled so a closing quote placed after the value is not
        // escaped by them. Example: dir\ becomes dir\\.
        return _lastSlashesRegex.Replace(prependSlashes, "$1$1");
    }

    private async Task<(string? zone, string vmSize)> FindAppropriateAZAsync(AmazonEC2Client client, IEnumerable<string> relayVMSizes, cloudRecoverySite site, IActionMessages messages, CancellationToken cancellationToken = default)
    {
        // Takes the distinct trimmed sizes of the configured machines. Each relay size is added to
        // that set in turn, and the first relay size for which a zone offers every size wins.
        var vmSizes = site.deployedMachines.Select(x => x.size).Select(x => x.Trim()).Distinct().ToList();
        await messages.ReportAsync(site, Messages.AwsRecoverySite_SearchingAZ);
        foreach (var relaySize in relayVMSizes)
        {
            var allVmSizes = vmSizes.Append(relaySize.Trim()).Distinct();
            var az = await FindAppropriateAZAsync(client, site.region, allVmSizes.ToList(), cancellationToken);
            // The inner search returns an empty string both when no zone fits and when the lookup
            // fails, so both cases move on to the next relay size.
            if (!string.IsNullOrEmpty(az))
            {
                await messages.ReportAsync(site, Messages.AwsRecoverySite_FoundAZ, az);
                return (az, relaySize);
            }
        }

        // The error lists the machine sizes plus only the first relay size, even though every
        // relay size was tried.
        throw new Exception(string.Format(Errors.AwsRecoverySite_NotFoundAZ, ToStringList(vmSizes.Append(relayVMSizes.First()).Distinct())));
    }

    private static string ToStringList(IEnumerable<string> list)
    {
        return string.Join(", ", list);
    }

    /// <summary>
    /// Starts with all standard availability zones of the region, then narrows them to the zones
    /// that offer each requested instance type. Example: zones a, b and c, where size 1 is offered
    /// in a and b and size 2 in b and c, leave only b. Any exception is logged and turned into an
    /// empty string, the same result as finding no zone.
    /// </summary>
    private async Task<string?> FindAppropriateAZAsync(AmazonEC2Client client, string region, List<string> vmSizes, CancellationToken cancellationToken = default)
    {
        try
        {
            var azs = await client.DescribeAvailabilityZonesAsync(new DescribeAvailabilityZonesRequest
            {
                Filters = new List<Filter>
                {
                    new()
                    {
                        // For standard availability zones the zone group name equals the region
                        // name, so filtering both group-name and region-name on the region keeps
                        // only that region's regular zones. The zone-type filter leaves out local
                        // and wavelength zones.
                        Name = "group-name",
                        Values = new List<string> { region }
                    },
                    new()
                    {
                        Name = "region-name",
                        Values = new List<string> { region }
                    },
                    new()
                    {
                        Name = "zone-type",
                        Values = new List<string> { "availability-zone" }
                    }
                }
            }, cancellationToken);
            // Zone names are compared without regard to case, and the set shrinks with every
            // instance type checked.
            var commonAZs = new HashSet<string>(azs.AvailabilityZones.Select(x => x.ZoneName), StringComparer.InvariantCultureIgnoreCase);
            foreach (var vmSize in vmSizes)
            {
                var typesOfferings = await client.Paginators.DescribeInstanceTypeOfferings(new DescribeInstanceTypeOfferingsRequest
                {
                    LocationType = LocationType.AvailabilityZone,
                    Filters = new List<Filter>
                    {
                        new()
                        {
                            // Only the zones still in the candidate set are queried, so each size
                            // narrows the result of the sizes before it.
                            Name = "location",
                            Values = commonAZs.ToList()
                        },
                        new()
                        {
                            Name = "instance-type",
                            Values = new List<string> { vmSize }
                        }
                    }
                }).InstanceTypeOfferings.ToListAsync(cancellationToken);
                commonAZs.IntersectWith(typesOfferings.Select(x => x.Location));
            }

            if (commonAZs.Any())
            {
                // Skipping a random count of entries and taking the next gives each remaining zone
                // an equal chance.
                var az = commonAZs.Skip(_randomGenerator.Next(commonAZs.Count)).First();
                _logger.Info("Found availability zone " + az);
                return az;
            }
            
            _logger.Warn($"Cannot find common availability zone for VM sizes and specified region");
        }
        catch (Exception e)
        {
            _logger.Error("Cannot find appropriate availability zone for VM sizes and specified region", e);
        }

        return "";
    }

    private async Task<bool> IsVMSizeInAZAsync(AmazonEC2Client client, string az, string vmSize, CancellationToken cancellationToken = default)
    {
        try
        {
            // True when the zone lists at least one offering of the size. Any error is logged and
            // gives false, so the caller then tries the next relay size.
            if (await client.Paginators.DescribeInstanceTypeOfferings(new DescribeInstanceTypeOfferingsRequest
                {
                    LocationType = LocationType.AvailabilityZone,
                    Filters = new List<Filter>
                    {
                        new()
                        {
                            Name = "location",
                            Values = new List<string> { az }
                        },
                        new()
                        {
                            Name = "instance-type",
                            Values = new List<string> { vmSize }
                        }
                    }
                }).InstanceTypeOfferings.ToListAsync(cancellationToken) is { } offerings)
            {
                return offerings.Any();
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Cannot check if VM size {vmSize} is in the specified availability zone {az}", e);
        }

        return false;
    }
    
    private Task<VMImageDescriptor> GetRelayConfigurationAsync(AmazonEC2Client ec2Client, CancellationToken cancellationToken)
    {
        // The relay image is resolved through the same mapper factory as the VM images, keyed by
        // "relay"; DeployAsync passes its sku as relayAMI.
        var imageMapper = _vmImageMapperFactory.CreateInstance(ec2Client, cancellationToken);
        return imageMapper.GetImageAsync("relay");
    }

    /// <summary>
    /// Polls the stack every 5 seconds for up to 30 minutes. Errors while reading the stack are
    /// retried after the same delay.
    /// </summary>
    private async Task<string> WaitDeployment(AmazonCloudFormationClient client, AwsRegionalConnection connection, string stackName, string deploymentId, cloudRecoverySite site, IActionMessages messages, CancellationToken cancellationToken)
    {
        // Set once the relay archive is uploaded and its wait condition signaled. Until then every
        // poll that finds the stack still in progress tries again.
        var relayUploaded = false;
        var stopwait = DateTime.UtcNow + TimeSpan.FromMinutes(30);
        while (DateTime.UtcNow < stopwait)
        {
            Stack? stack;
            try
            {
                stack = await FindCFStack(client, stackName, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.Warn("Failed to retrieve CF stack state", ex);
                await Task.Delay(5000, cancellationToken);
                continue;
            }

            if (_stackSuccessStatuses.Contains(stack.StackStatus.Value))
            {
                // Turns each stack output into {"key": {"value": ...}}. Example: output
                // relayConnectionString "abc" becomes {"relayConnectionString":{"value":"abc"}},
                // and virtualMachines becomes an array.
                var outputs = new JObject();
                foreach (var taggedValue in stack.Outputs.Select(output => new { output.OutputKey, value = TransformOutput(output) }))
                {
                    outputs.Add(taggedValue.OutputKey, new JObject { { "value", taggedValue.value } });
                }
                return outputs.ToString();
            }
            else if (_stackFailedStatuses.Contains(stack.StackStatus.Value))
            {
                // Only events from this deployment's request token, with a failed resource status
                // and a non-empty reason, are reported. Failures left from earlier runs of the
                // same stack are not repeated.
                var events = (await client.Paginators.DescribeStackEvents(new DescribeStackEventsRequest
                {
                    StackName = stackName
                }).StackEvents.ToListAsync(cancellationToken)).Where(x => x.ClientRequestToken == deploymentId &&
                                                                          _resourceFailedStatuses.Contains(x.ResourceStatus.Value) &&
                                                                          !x.ResourceStatusReason.IsEmpty());
                foreach (var stackEvent in events)
                {
                    await messages.ReportErrorAsync(site, Errors.GenericErrorMessage, stackEvent.ResourceStatusReason);
                }

                // A stack that failed while being created is removed through the resource service,
                // using the stack name as the resource group. A failed removal is only logged, and
                // the deployment still fails with the generic error.
                if (_stackFailedCreationStatuses.Contains(stack.StackStatus.Value))
                {
                    try
                    {
                        await _cloudResourceService.DeleteResourceGroupAsync(site.subscription.id, site.region, stackName);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Failed to delete CF stack", ex);
                    }
                }

                throw new Exception(Errors.RecoverySite_DeployFailed);
            }
            else if (!relayUploaded)
            {
                // While the stack is neither done nor failed, the relay archive is pushed to the
                // stack's bucket and the wait condition signaled. Resources that depend on that
                // condition wait for the signal.
                relayUploaded = await UploadRelayBinaryToS3(client, connection, stackName, cancellationToken);
            }

            await Task.Delay(5000, cancellationToken);
        }

        throw new TimeoutException();
    }

    private async Task<bool> UploadRelayBinaryToS3(AmazonCloudFormationClient client, AwsRegionalConnection connection, string stackName, CancellationToken cancellationToken)
    {
        var resourcesResponse = await client.DescribeStackResourcesAsync(new DescribeStackResourcesRequest
        {
            StackName = stackName,
            LogicalResourceId = "storage"
        }, cancellationToken);
        var storage = resourcesResponse.StackResources.FirstOrDefault();
        // Nothing happens until the "storage" resource exists as a completed create or update,
        // since the upload needs the bucket.
        if (storage?.ResourceStatus == ResourceStatus.CREATE_COMPLETE || storage?.ResourceStatus == ResourceStatus.UPDATE_COMPLETE)
        {
            resourcesResponse = await client.DescribeStackResourcesAsync(new DescribeStackResourcesRequest
            {
                StackName = stackName,
                LogicalResourceId = "relayBinariesWaitCondition"
            }, cancellationToken);
            var relayBinariesWaitCondition = resourcesResponse.StackResources.FirstOrDefault();
            if (relayBinariesWaitCondition != null)
            {
                var fileName = Path.GetFileName(_relayServerPath);
                await using var stream = File.OpenRead(_relayServerPath);
                using var transfer = new TransferUtility(connection.CreateS3Client());
                // For an S3 bucket resource the physical resource id is the bucket name. The file
                // is stored under "binaries/" plus the archive's file name.
                await transfer.UploadAsync(stream, storage.PhysicalResourceId, "binaries/" + fileName, cancellationToken);
                try
                {
                    // Each signal carries a new unique id. A failed signal is logged and the
                    // method returns false, so the next poll uploads and signals again.
                    await client.SignalResourceAsync(new SignalResourceRequest
                    {
                        StackName = stackName,
                        LogicalResourceId = relayBinariesWaitCondition.LogicalResourceId,
                        Status = ResourceSignalStatus.SUCCESS,
                        UniqueId = Guid.NewGuid().ToString()
                    }, cancellationToken);
                    return true;
                }
                catch (Exception e)
                {
                    _logger.Info($"Error signal relayBinariesWaitCondition resource", e);
                }
            }
        }

        return false;
    }

    private static async Task<Stack> FindCFStack(AmazonCloudFormationClient client, string stackName, CancellationToken cancellationToken)
    {
        // Returns the first stack with the given name, or null. Callers treat a ValidationError
        // exception from this call as a stack that does not exist.
        return (await client.Paginators.DescribeStacks(new DescribeStacksRequest { StackName = stackName }).Stacks.ToListAsync(cancellationToken)).FirstOrDefault();
    }

    private static JToken TransformOutput(Output output)
    {
        // The virtualMachines output is a comma-separated list turned into a JSON array with empty
        // entries dropped. Example: "i-1,,i-2" becomes ["i-1","i-2"], and an empty value becomes
        // []. Every other output becomes a plain string token.
        if (output.OutputKey == "virtualMachines")
        {
            IEnumerable<string> tokens;
            if (!string.IsNullOrEmpty(output.OutputValue))
            {
                var list = output.OutputValue.Split(',');
                tokens = list.Where(x => !string.IsNullOrEmpty(x));
            }
            else
            {
                tokens = Array.Empty<string>();
            }
            return JArray.FromObject(tokens);
        }

        return JToken.FromObject(output.OutputValue);
    }

    private async Task<string> StartDeploymentAsync(AmazonCloudFormationClient client, string stackName,
        string templateContent, List<Parameter> parameters, Dictionary<string, string> resourceTags,
        cloudRecoverySite site, CancellationToken cancellationToken, IActionMessages? messages)
    {
        // A fresh GUID is sent as the ClientRequestToken of the create or update and returned to
        // the caller.
        var deploymentId = Guid.NewGuid().ToString();
        await messages.ReportAsync(site, Messages.AwsSite_CFStackPreparing, site.resourceGroup);
        Stack? stack = null;
        try
        {
            // A ValidationError from the lookup means no stack by that name, so stack stays null.
            stack = await FindCFStack(client, stackName, cancellationToken);
        }
        catch (AmazonCloudFormationException e) when (e.ErrorCode == "ValidationError")
        {
        }

        // A site that was never deployed must not reuse a live stack. It may only take over one
        // left failed or rolled back; such a stack can only be deleted, so it is deleted and,
        // once gone, created again.
        if (site.lastDeployedDateTime == DateTime.MinValue)
        {
            if (stack != null)
            {
                // Only a stack left in CREATE_FAILED, DELETE_COMPLETE or ROLLBACK_COMPLETE may be
                // taken over. Any other state fails the request with the stack-exists error.
                if (stack.StackStatus != StackStatus.CREATE_FAILED &&
                    stack.StackStatus != StackStatus.DELETE_COMPLETE &&
                    stack.StackStatus != StackStatus.ROLLBACK_COMPLETE)
                {
                    throw new BadRequestException(string.Format(Errors.AwsSite_CFStackExists, site.resourceGroup));
                }

                await messages.ReportAsync(site, Messages.AwsSite_CFStackFound, site.resourceGroup);
                // After the delete request the stack is polled every 5 seconds. Polling ends when
                // the stack is gone (ValidationError, so null), DELETE_COMPLETE or DELETE_FAILED.
                await client.DeleteStackAsync(new DeleteStackRequest
                {
                    StackName = stackName
                }, cancellationToken);
                // A stack that failed to delete is left for WaitDeployment to report.
                while (stack != null && stack.StackStatus != StackStatus.DELETE_COMPLETE && stack.StackStatus != StackStatus.DELETE_FAILED)
                {
                    await Task.Delay(5000, cancellationToken);
                    try
                    {
                        stack = await FindCFStack(client, stackName, cancellationToken);
                    }
                    catch (AmazonCloudFormationException e) when (e.ErrorCode == "ValidationError")
                    {
                        stack = null;
                    }
                }
            }

            // The stack is created only when it no longer exists or is fully deleted. Tags are the
            // configured resource tags plus ResourceGroup set to the stack name.
            if (stack == null || stack.StackStatus == StackStatus.DELETE_COMPLETE)
            {
                var tags = resourceTags.Select(x => new Tag { Key = x.Key, Value = x.Value }).ToList();
                tags.Add(new()
                {
                    Key = "ResourceGroup",
                    Value = stackName
                });
                // CAPABILITY_IAM must be acknowledged for a template that creates IAM resources,
                // or CloudFormation rejects the request.
                await client.CreateStackAsync(new CreateStackRequest
                {
                    StackName = stackName,
                    Parameters = parameters,
                    TemplateBody = templateContent,
                    Capabilities = new List<string>
                    {
                        Capability.CAPABILITY_IAM
                    },
                    ClientRequestToken = deploymentId,
                    Tags = tags
                }, cancellationToken);
                await messages.ReportAsync(site, Messages.AwsSite_CFStackCreated, site.resourceGroup);
            }
        }
        else
        {
            // A site that was deployed before must still have its stack; the update sends the same
            // parameters and template but no tags.
            if (stack == null)
            {
                throw new BadRequestException(string.Format(Errors.AwsSite_CFStackNotFound, site.resourceGroup));
            }

            await messages.ReportAsync(site, Messages.AwsSite_CFStackFound, site.resourceGroup);
            await client.UpdateStackAsync(new UpdateStackRequest
            {
                StackName = stackName,
                Parameters = parameters,
                TemplateBody = templateContent,
                Capabilities = new List<string>
                {
                    Capability.CAPABILITY_IAM
                },
                ClientRequestToken = deploymentId                    
            }, cancellationToken);
        }

        return deploymentId;
    }

    /// <summary>
    /// Throws when machines exist but none is running or starting; with no machines at all it does
    /// nothing. Shutdown is then issued for every machine, and ShutdownMachineAsync skips machines
    /// already deallocated. Without waitForCompletion the tasks are started and not awaited.
    /// </summary>
    public async Task ShutdownRecoverySiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken, IActionMessages? messages)
    {
        var machines = await GetMachinesAsync(siteId, messages, cancellationToken);
        var running = machines.Where(vm => vm.PowerState == PowerState.Running || vm.PowerState == PowerState.Starting).ToArray();
        if (machines.Any() && !running.Any())
        {
            throw new BadRequestException(Errors.RecoverySite_CannotShutdown);
        }

        if (running.Any())
        {
            var tasks = machines.Select(vm => ShutdownMachineAsync(vm, messages, cancellationToken)).ToArray();
            if (waitForCompletion)
            {
                await Task.WhenAll(tasks);
            }
        }
    }

    /// <summary>
    /// Mirrors the shutdown logic: throws when every machine is already running or starting, and
    /// starts all machines. StartMachineAsync skips machines already running or starting.
    /// </summary>
    public async Task StartRecoverySiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken, IActionMessages? messages)
    {
        var machines = await GetMachinesAsync(siteId, messages, cancellationToken);
        var stopped = machines.Where(vm => vm.PowerState != PowerState.Running && vm.PowerState != PowerState.Starting).ToArray();
        if (machines.Any() && !stopped.Any())
        {
            throw new BadRequestException(Errors.RecoverySite_CannotStart);
        }

        if (stopped.Any())
        {
            var tasks = machines.Select(vm => StartMachineAsync(vm, messages, cancellationToken)).ToArray();
            if (waitForCompletion)
            {
                await Task.WhenAll(tasks);
            }
        }
    }

    public async Task<bool> IsStartedAsync(string siteId, CancellationToken cancellationToken, IActionMessages? messages = null)
    {
        try
        {
            var vms = await GetMachinesAsync(siteId, messages, cancellationToken);
            // An empty machine list counts as not started. Any error while loading the site or
            // machines is logged and also gives false.
            return vms.Any() && vms.All(vm => vm.PowerState == PowerState.Running || vm.PowerState == PowerState.Starting);
        }
        catch (Exception e)
        {
            _logger.Warn($"Failed to determine power state of site {siteId}", e);
        }

        return false;
    }

    private async Task ShutdownMachineAsync(IVirtualMachineFacade vm, IActionMessages? messages, CancellationToken cancellationToken)
    {
        // Deallocated machines are left alone, so repeated shutdowns do not issue a second
        // deallocation.
        if (vm.PowerState != PowerState.Deallocated)
        {
            if(messages != null)
                await messages.ReportAsync(Messages.RecoverySite_ShuttingDownMachine, vm.Name);
            await vm.DeallocateAsync(cancellationToken);
        }
    }

    private async Task StartMachineAsync(IVirtualMachineFacade vm, IActionMessages? messages, CancellationToken cancellationToken)
    {
        // Running or starting machines are left alone, so only stopped ones get a start request.
        if (vm.PowerState != PowerState.Running && vm.PowerState != PowerState.Starting)
        {
            if(messages != null)
                await messages.ReportAsync(Messages.RecoverySite_StartingMachine, vm.Name);
            await vm.StartAsync(cancellationToken);
        }
    }

    private async Task<IVirtualMachineFacade?> TryWaitForMachineStartAsync(IVirtualMachineFacade? machine, CancellationToken cancellationToken)
    {
        // Polls once a second for up to 3 minutes while the machine is Starting. A refresh error
        // ends the wait early. A machine still Starting when time runs out counts as up.
        var stopwait = DateTime.UtcNow + TimeSpan.FromMinutes(3);
        while (DateTime.UtcNow < stopwait)
        {
            try
            {
                if (machine.PowerState == PowerState.Starting)
                {
                    await Task.Delay(1_000, cancellationToken);
                    await machine.RefreshAsync(cancellationToken);
                }
                else
                {
                    break;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to retrieve VM state", ex);
                break;
            }
        }

        // A cancelled delay is caught above and only breaks the loop, so this rethrows the
        // cancellation instead of returning a result.
        cancellationToken.ThrowIfCancellationRequested();
        return machine?.PowerState == PowerState.Running || machine?.PowerState == PowerState.Starting ? machine : null;
    }

    private async Task<IEnumerable<IVirtualMachineFacade>> GetVMDetails(AwsRegionalConnection connection, List<string> instanceIds, CancellationToken cancellationToken = default)
    {
        var client = connection.CreateEC2Client();
        // Describes the given instance ids and flattens every reservation into facades; a null
        // reservation list gives an empty result.
        var instances = await client.DescribeInstancesAsync(new DescribeInstancesRequest { InstanceIds = instanceIds }, cancellationToken);
        var reservations = instances.Reservations?.SelectMany(x => x.Instances).Select(x => new AwsVirtualMachineFacade(x, connection, _logger));
        return reservations ?? Enumerable.Empty<IVirtualMachineFacade>();
    }

    private async Task UpdateSiteAsync(cloudRecoverySite existingSite, cloudRecoverySite update)
    {
        // The partial update is persisted first and merged into the in-memory site only after the
        // request succeeds, so later steps of the same deployment see the new values.
        await _requestService.UpdateNoResponseAsync(existingSite.objectPath, update);
        existingSite.Merge(update);
    }

    private async Task UpdateSiteDeploymentStatusAsync(cloudRecoverySite existingSite, cloudSiteDeploymentStatus status)
    {
        try
        {
            // Every status change also resets lastHealthCheckResult to none. Errors are logged and
            // not thrown, so a failed status write never ends the deployment.
            var update = new awsRecoverySite
            {
                deploymentStatus = status,
                lastHealthCheckResult = executionResult.none
            };
            await UpdateSiteAsync(existingSite, update);
        }
        catch (Exception e)
        {
            _logger.Error("Failed to update site statue. Site: " + existingSite?.name, e);
        }
    }

    private async Task<VMDescriptor[]> PrepareVMsList(AmazonEC2Client client, IEnumerable<cloudVirtualMachine> vmConfigs, string deploymentResult, string subnet, CancellationToken cancellationToken)
    {
        var vmImageMap = _vmImageMapperFactory.CreateInstance(client, cancellationToken);
        // The address generator works within the VM subnet. For a stack deployed before, it first
        // loads the addresses already used in that stack's VM subnet, read from the stored
        // deployment output.
        var generator = new AwsIpAddressGenerator(subnet);
        if (!string.IsNullOrEmpty(deploymentResult))
        {
            var result = deploymentResult.GetDeploymentOutput<AwsDeploymentOutput>();
            await generator.LoadExistingAddresses(client, result.vmSubnetId, cancellationToken);
        }
        // Reserves every configured internal address of every machine, so Allocate never hands out
        // an address another machine already claims.
        generator.AddAddresses(vmConfigs.SelectMany(x => x.internalIpAddresses ?? Enumerable.Empty<string>()));

        var descriptors = new List<VMDescriptor>();
        foreach (var vm in vmConfigs)
        {
            var ipAddress = vm.internalIpAddresses?.FirstOrDefault(x => IpAddressHelper.IsAddressInSubnet(x, subnet)) ?? generator.Allocate();
            var vmDescriptor = new VMDescriptor
            {
                name = vm.name,
                size = vm.size,
                ipAddress = ipAddress,
                allocationMethod = ipAddress != null ? VMDescriptor.IPAllocationMethod.Static : VMDescriptor.IPAllocationMethod.Dynamic,
                image = await vmImageMap.GetImageAsync(vm.operatingSystem ?? "", !vm.forceLargeDisk)
            };
            descriptors.Add(vmDescriptor);
        }

        // Sorting by allocation method fixes the order, so the vmN index in DeployAsync follows
        // this order rather than the configured order.
        return descriptors.OrderBy(x => x.allocationMethod).ToArray();
    }

    public Task ValidateCredentials(connectionCredential credentials)
    {
        // No credential check is done for AWS; the task completes at once.
        return Task.CompletedTask;
    }

    public async Task ValidateSiteProperties(GraphObject site)
    {
        _cloudVMSettings ??= await _cloudSettingsLoader.LoadVMSettingsAsync();
        // Only values actually set on the object are checked. The user name is trimmed before
        // matching; the password is matched as given.
        if (site.IsValueSet(nameof(cloudRecoverySite.adminUserName)))
        {
            var adminUserName = site.Get<string>(nameof(cloudRecoverySite.adminUserName))!.Trim();
            if (!CheckStringMatch(adminUserName, _cloudVMSettings.adminNameRestrictions))
            {
                throw new ArgumentException(Errors.RecoverySite_AdminUserNameInvalid);
            }
        }

        if (site.IsValueSet(nameof(cloudRecoverySite.adminPassword)))
        {
            var adminPassword = site.Get<string>(nameof(cloudRecoverySite.adminPassword));
            if (!CheckStringMatch(adminPassword!, _cloudVMSettings.adminPasswordRestrictions))
            {
                throw new ArgumentException(Errors.RecoverySite_AdminPasswordInvalid);
            }
        }
    }

    private static bool CheckStringMatch(string input, string[] conditions)
    {
        // Every restriction pattern must match somewhere in the input, as Regex.IsMatch does not
        // anchor; an empty list of patterns accepts any input.
        return conditions.All(x => Regex.IsMatch(input, x));
    }

    private async Task ListenRelayAsync(string connectionString)
    {
        // Adding the connection string to the relay options' URL prefixes makes the relay listen
        // on it; DisconnectRelayAsync removes the same entry.
        await _relayOptions.Value.UrlPrefixes.AddAsync(connectionString);
    }

    public async Task DisconnectRelayAsync(string connectionString)
    {
        await _relayOptions.Value.UrlPrefixes.RemoveAsync(connectionString);
    }
    
    private async Task<IEnumerable<IVirtualMachineFacade>> GetMachinesAsync(string siteId, IActionMessages? messages, CancellationToken cancellationToken)
    {
        // Reloads the site and its subscription with credentials, so the machine lookup does not
        // depend on a site object passed in.
        var site = await GetSiteAsync(siteId);
        var connection = await GetConnectionAsync(site);
        return await GetMachinesAsync(connection, site, site.GetDeploymentOutput(), messages, cancellationToken);
    }

    private async Task<IEnumerable<IVirtualMachineFacade>> GetMachinesAsync(AwsRegionalConnection connection, cloudRecoverySite site, DeploymentOutput? deploymentOutput, IActionMessages? messages, CancellationToken token)
    {
        // Collects machines from two sources: the instance ids in the deployment output and the
        // names of the site's configured machines. A failed lookup is logged, reported as a
        // warning when messages exist, and left out. The list is assigned before the name lookups
        // run, and they read it.
        List<IVirtualMachineFacade> result;
        async Task<IVirtualMachineFacade> RetrieveMachineById(string vmId)
        {
            try
            {
                return (await GetVMDetails(connection, new List<string>{ vmId }, token)).FirstOrDefault()!;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to get VM {vmId}", ex);
                if(messages != null)
                    await messages.ReportWarningAsync(site, Messages.RecoverySite_VmRetrievalFailed, vmId, ex.Message);
            }

            return null!;
        }

        async Task<IVirtualMachineFacade> RetrieveMachineByName(string vmName)
        {
            try
            {
                // A name already matched by a machine found by id is skipped, so the stack is not
                // searched for it again.
                if (result.Any(x => x.Name.Is(vmName)))
                {
                    return null!;
                }

                // The machine is looked up by name inside the stack named after the site's
                // resource group.
                return await AwsVirtualMachineFacade.FindInCFStackAsync(vmName, site.resourceGroup, connection, _logger, token);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to get VM {vmName}", ex);
                if(messages != null)
                    await messages.ReportWarningAsync(site, Messages.RecoverySite_VmRetrievalFailed, vmName, ex.Message);
            }

            return null!;
        }

        var vmIds = new HashSet<string>();
        var vmNames = new HashSet<string>();
        if (deploymentOutput?.virtualMachines.Any() == true)
        {
            vmIds.UnionWith(deploymentOutput?.virtualMachines);
        }

        if (site?.deployedMachines?.Any() == true)
        {
            vmNames.UnionWith(site.deployedMachines.Select(a => a.name).Where(a => !string.IsNullOrEmpty(a)));
        }

        result = new List<IVirtualMachineFacade>();
        if (vmIds.Any())
        {
            var vms = await Task.WhenAll(vmIds.Select(RetrieveMachineById));
            result.AddRange(vms.Where(a => a != null));
        }

        if (vmNames.Any())
        {
            var vms = await Task.WhenAll(vmNames.Select(RetrieveMachineByName));
            result.AddRange(vms.Where(a => a != null));
        }

        // Machines found both by id and by name appear once, keyed by VMId.
        return result.DistinctBy(a => a.VMId).ToArray();
    }

    public async Task DeleteSiteResourcesAsync(string siteId, IActionMessages? messages)
    {
        // Loads the site with subscription and storage expanded. Each host is removed
        // concurrently, and DeleteHostAsync swallows its errors, so one failed host does not stop
        // the rest.
        var site = await _requestService.GetAsync<cloudRecoverySite>(GraphPath.Build(GraphPath.RecoverySites, siteId), options: new[] { new ExpandOption("subscription", "storage") });
        _logger.Info($"Deleting managed hosts linked to site {site.name}");
        var hosts = await _requestService.SearchAllAsync<managedHost>(GraphPath.Build(site.objectPath, "hosts"));
        await Task.WhenAll(hosts.Select(x => DeleteHostAsync(x, messages)));
        if (site.storage?.objectPath != null)
        {
            _logger.Info($"Deleting storage {site.storage}");
            await messages.ReportAsync(Messages.RecoverySite_DeletingTemporaryStorage, site.storage?.name);
            var credential = await _requestService.TryGetAsync<passwordCredential>(GraphPath.Build(site.storage.objectPath, "credential"));
            await _requestService.DeleteAsync(site.storage.objectPath);
        }

        try
        {
            // The stack is removed only if the resource service still finds it. A failure is
            // reported as a warning instead of thrown, so the delete finishes even when the stack
            // stays behind.
            var rg = await _cloudResourceService.GetResourceGroupAsync(site.subscription.id, site.region, site.resourceGroup);
            if (rg != null)
            {
                await messages.ReportAsync(Messages.AwsSite_DeletingCFStack, site.resourceGroup);
                await _cloudResourceService.DeleteResourceGroupAsync(site.subscription.id, site.region, site.resourceGroup);
            }
        }
        catch (Exception e2)
        {
            await messages.ReportWarningAsync(Errors.AwsSite_CFStackDeletionFailed, site.resourceGroup, e2.Message);
        }
    }

    private async Task DeleteHostAsync(managedHost host, IActionMessages? messages)
    {
        try
        {
            await messages.ReportAsync(Messages.RecoverySite_DeletingHost, host.name);
            var hostUrl = GraphPath.Build(GraphPath.ManagedHosts, host.id, "cyverex.graph.delete");
            // The host is deleted without uninstalling its agent, and its backups are
            // unregistered.
            var parameters = new Dictionary<string, object?>
            {
                { "uninstallAgent", false },
                { "unregisterBackups", true }
            };
            await _requestService.ExecuteActionAsync(hostUrl, parameters);
        }
        catch (Exception e)
        {
            _logger.Warn("Failed to delete host " + host.name, e);
        }
    }

    private async Task<AwsRegionalConnection> GetConnectionAsync(cloudRecoverySite site)
    {
        var subscription = site.subscription;
        // The site's subscription is reused when its credentials are already loaded; otherwise it
        // is fetched with credentials expanded. The connection is then scoped to the site's
        // region.
        if (subscription?.credentials == null)
        {
            subscription = await _requestService.GetAsync<cloudSubscription>(GraphPath.Build(site.objectPath, "subscription"),
                options: new[] { new ExpandOption(nameof(cloudSubscription.credentials)) });
        }
        var connection = await _cloudClientFactory.CreateSubscriptionClientAsync(subscription);
        return new AwsRegionalConnection(connection, site.region);
    }

    private async Task<cloudRecoverySite> GetSiteAsync(string siteId)
    {
        var site = await _requestService.GetAsync<cloudRecoverySite>(GraphPath.Build(GraphPath.RecoverySites, siteId));
        var result = site;
        // The subscription is always fetched with credentials expanded, so GetConnectionAsync can
        // use it without another request.
        result.subscription = await _requestService.GetAsync<cloudSubscription>(GraphPath.Build(site.objectPath, "subscription"),
            options: new[] { new ExpandOption(nameof(cloudSubscription.credentials)) });
        return result;
    }

    private IActionMessages? GetContextMessages()
    {
        // Null when no execution context is active or it has no messages.
        return _executionContextService.Get()?.Messages;
    }

    private static string PreprocessTemplate(string template, Dictionary<string, int> iterators)
    {
        // Each iterator name marks blocks between LOOP_START(name) and LOOP_END(name). A block is
        // replaced by as many copies as the count, with LOOP_ITER(name) set to the copy's index.
        // Example: "A<<<LOOP_START(vm)>>>X<<<LOOP_ITER(vm)>>>;<<<LOOP_END(vm)>>>B" with vm = 2
        // gives "AX0;X1;B". A count of zero removes the block.
        foreach (var (iterator, iterations) in iterators)
        {
            var blockRegex = new Regex($@"<<<LOOP_START\({iterator}\)>>>(.*?)<<<LOOP_END\({iterator}\)>>>", RegexOptions.Singleline);
            var iterRegex = new Regex(@$"<<<LOOP_ITER\({iterator}\)>>>");
            Match match;
            // Singleline lets a block span several lines, and the lazy match stops at the first
            // end marker. The search restarts from the beginning after each splice until no block
            // for this iterator is left.
            while ((match = blockRegex.Match(template)).Success)
            {
                var block = match.Groups[1].Value;
                var buffer = new StringBuilder();
                for (var i = 0; i < iterations; i++)
                {
                    buffer.Append(iterRegex.Replace(block, i.ToString()));
                }
                // The expanded copies replace the whole matched block, markers included. Blocks
                // for other iterators inside it are copied with it and expanded when their own
                // iterator comes up.
                template = template[..match.Index] + buffer + template[(match.Index + match.Length)..];
            }
        }
        
        return template;
    }

    public cloudRecoverySite CreateEntity()
    {
        // Always returns the AWS subtype of the recovery site.
        return new awsRecoverySite();
    }

    public async Task<recoverySiteSettings> CreateRecoverySiteSettings(string jobId, string resourceGroupNameSuffix)
    {
        var vmSettings = await _cloudSettingsLoader.GetDefaultSiteSetting();
        // Fills the defaults from the loaded site settings and generates a fresh admin password.
        // The resource group is "RecoverySite-" plus the suffix with dots turned into hyphens;
        // example: suffix "corp.local" gives "RecoverySite-corp-local".
        return new awsRecoverySiteSettings
        {
            jobId = jobId,
            name = Messages.Forest_DefaultSiteSettingsName,
            adminUserName = "guardian",
            adminPassword = _passwordGenerator.GenerateDefault(),
            siteAccessType = recoverySiteAccess.noAccess,
            vnetAddresses = vmSettings.defaultVNet,
            vmSize = vmSettings.defaultVMSize,
            region = vmSettings.defaultRegion,
            resourceGroup = $"RecoverySite-{resourceGroupNameSuffix.Replace('.', '-')}"
        };
    }

    public string GetInternalDNS()
    {
        // The link-local address at which the Amazon-provided DNS resolver answers inside a VPC.
        return "169.254.169.253";
    }
}

/*
 * Deploys, starts, stops, inspects and tears down an Azure recovery site: a graph object that
 * holds a subscription, a resource group, a network range and a list of virtual machines.
 * DeployAzureSiteAsync tracks the deployment status on the site and prepares or checks the
 * resource group. It then fills an ARM template's parameters from the site, runs an incremental
 * deployment, writes the resulting machines and outputs back to the site, registers the relay
 * connection and installs agents on machines that come up. Start, shutdown and status checks
 * rebuild the machine list from the stored deployment output and the site's recorded machines.
 * Stored updates of the site go through UpdateSiteAsync, which also merges them into the in-memory
 * object, so later steps read the new values.
 */
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Json;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.ForestRecovery.Models.Configuration;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Json;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.ResourceManager.Fluent.Deployment;
using Microsoft.Azure.Relay.AspNetCore;
using Microsoft.Extensions.Options;
using Microsoft.Rest.Azure;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// Apart from the VM settings cache, every field is set once in the constructor and not changed
    /// afterwards.
    /// </summary>
    internal class AzureDeploymentService : IAzureDeploymentService
    {
        private readonly ILog _logger;
        private readonly IOptions<AzureRelayOptions> _relayOptions;
        private readonly IAzureResourcesClientFactory _azureClientFactory;
        private readonly IRequestService _requestService;
        private readonly Office365.Contracts.IAuthenticationUrl _consentUrlBuilder;
        private readonly Office365.Contracts.Models.GraphEndpoint _azureRmEndpoint;
        private readonly IAzureResourceService _azureResourceService;
        private readonly IPackedFile _recoverySiteArmTemplate;
        private readonly IFactory<IVMImageMapper> _vmImageMapperFactory;
        private readonly IAzureVMSettingsLoader _azureVMSettingsLoader;
        private readonly IAzureAgentManagementService _azureAgentManagement;
        private readonly IExecutionContextService _executionContextService;
        private readonly IMessagesService _messageService;
        /// <summary>
        /// Loaded on the first call to ValidateSiteProperties and reused by later calls.
        /// </summary>
        private AzureVMSettings _azureVMSettings;

        public AzureDeploymentService(IExecutionContextService executionContextService, IAzureAgentManagementService azureAgentManagement, 
            IOptions<AzureRelayOptions> relayOptions, IAzureResourcesClientFactory azureClientFactory, 
            Office365.Contracts.IAuthenticationUrl consentUrlBuilder, Office365.Contracts.IServiceEndpoints serviceEndpoints, IRequestService requestService, 
            IAzureResourceService azureResourceService, 
            IFactory<IPackedFile> packedFileFactory, IFactory<IVMImageMapper> vmImageMapperFactory, IAzureVMSettingsLoader azureVMSettingsLoader, IMessagesService messageService, ILog logger)
        {
            _azureAgentManagement = azureAgentManagement;
            _relayOptions = relayOptions;
            _azureClientFactory = azureClientFactory;
            _consentUrlBuilder = consentUrlBuilder;
            _requestService = requestService;
            _azureResourceService = azureResourceService;
            // The AzureRM endpoint is resolved once here. Its Resource value is passed to the
            // consent URL in GetGrantConsentUrlAsync.
            _azureRmEndpoint = serviceEndpoints.GetServiceEndpoint("AzureRM");
            _logger = logger;
            _vmImageMapperFactory = vmImageMapperFactory;
            _azureVMSettingsLoader = azureVMSettingsLoader;
            _executionContextService = executionContextService;
            _messageService = messageService;
            // Only a handle to the packed template is created here. LoadArmTemplateAsync reads its
            // contents again on every deployment.
            _recoverySiteArmTemplate = packedFileFactory.CreateInstance("plugins/azurerecoverysite/RecoverySiteARMTemplate.expkg");
        }

        public Task<string> GetGrantConsentUrlAsync(string accountName, string appUrl)
        {
            // The URL is built synchronously and wrapped in a completed task. The first argument
            // is the fixed value "common", and the resource is the AzureRM endpoint's resource.
            return Task.FromResult(_consentUrlBuilder.GetConsentUrl("common",
                accountName, appUrl, null, _azureRmEndpoint.Resource));
        }

        private static void InitSubnetRanges(DeploymentParams parms)
        {
            var entry = IpAddressHelper.SplitRange(parms.vnetIpRange);
            var address = entry.address;
            var prefixLength = entry.rangeSize;
            var networkAddress = IpAddressHelper.ToUInt32IpAddress(address);
            parms.subnetDefaultIpRange = $"{IpAddressHelper.FromUInt32IpAddress(networkAddress)}/{prefixLength + 1}";
            // `1 << 31 - prefixLength` parses as 1 << (31 - prefixLength), because subtraction
            // binds tighter than shift. This is the first bit after the prefix, counting down from
            // bit 31, so for a /16 it is 1 << 15.
            var bastionAddress = networkAddress | (uint)(1 << 31 - prefixLength);
            parms.subnetBastionIpRange = $"{IpAddressHelper.FromUInt32IpAddress(bastionAddress)}/26";
        }

        /// <summary>
        /// Reads the packed ARM template as text on each call. The reader and stream are disposed
        /// after ReadToEndAsync completes.
        /// </summary>
        private async Task<string> LoadArmTemplateAsync()
        {
            using (var stream = await _recoverySiteArmTemplate.LoadPackedFileAsync(null))
            using (var reader = new StreamReader(stream))
                return await reader.ReadToEndAsync();
        }

        /// <summary>
        /// Wraps DeployAsync with status tracking. The site goes to InProgress before the work and
        /// to Deployed after it, or to Failed if anything throws; the exception is then logged and
        /// rethrown unchanged.
        /// </summary>
        public async Task<azureRecoverySite> DeployAzureSiteAsync(azureRecoverySite site, failedSiteAction failureAction, CancellationToken cancellationToken, IActionMessages messages)
        {
            try
            {
                // Messages from an earlier run are unlinked from the site's deploymentMessages
                // path before new linked messages are created at the same path.
                var msgPath = GraphPath.Build(site.objectPath, nameof(azureRecoverySite.deploymentMessages));
                await _messageService.UnlinkMessagesAsync(msgPath);
                // When the caller passes no messages, the current execution context's messages are
                // used.
                messages = _messageService.CreateLinkedMessages(messages ?? GetContextMessages(), msgPath);
                await UpdateSiteDeploymentStatusAsync(site, azureSiteDeploymentStatus.InProgress);
                var result = await DeployAsync(site, cancellationToken, messages);
                await UpdateSiteDeploymentStatusAsync(site, azureSiteDeploymentStatus.Deployed);

                return result;
            }
            catch (Exception e)
            {
                // UpdateSiteDeploymentStatusAsync catches its own errors, so a failed status write
                // cannot replace the deployment exception rethrown below.
                await UpdateSiteDeploymentStatusAsync(site, azureSiteDeploymentStatus.Failed);
                _logger.Error($"Failed to deploy site {site}", e);
                throw;
            }
        }

        /// <summary>
        /// Runs the steps in order: resource group, template parameters, ARM deployment, site
        /// update with machines and outputs, relay registration, then agent installation.
        /// Cancellation is checked before the ARM deployment and after relay registration, and the
        /// token is also passed to the Azure calls.
        /// </summary>
        private async Task<azureRecoverySite> DeployAsync(azureRecoverySite site, CancellationToken cancellationToken, IActionMessages messages)
        {
            // The name depends only on the site id, so a repeated deployment of the same site
            // reuses it. InitializeResourceGroup relies on this to accept an existing group that
            // already holds this deployment.
            var deploymentName = $"guardianDeployment-{site.id}";
            var azure = await GetAzureClientAsync(site);
            var resourceGroup = await InitializeResourceGroup(azure, site, deploymentName, messages, cancellationToken);
            var templateContent = await LoadArmTemplateAsync();
            // The JSON built from this object's property names is passed as the template's
            // parameters.
            var settings = new DeploymentParams { region = site.region, uniqueResourcePrefix = site.uniqueResourcePrefix, vnetIpRange = site.vnetAddresses, deployBastion = site.deployBastion, deployVmPublicIp = site.deployVmPublicIp, adminUserName = site.adminUserName, adminPassword = site.adminPassword };

            // Fills subnetDefaultIpRange and subnetBastionIpRange. PrepareVMsList needs the
            // default range to decide which stored addresses can stay static.
            InitSubnetRanges(settings);
            settings.virtualMachines = await PrepareVMsList(azure, Region.Create(site.region), site.deployedMachines, 
                settings.subnetDefaultIpRange, cancellationToken);

            _logger.Info("Deploying Azure resources");
            cancellationToken.ThrowIfCancellationRequested();
            await messages.ReportAsync(site, Messages.AzureSite_ResourcesDeploying);

            // Incremental mode leaves in place any resources in the group that the template does
            // not mention. HandleCloudErrorAsync logs a CloudException, reports each of its
            // details to the site, then rethrows it.
            var deployment = await HandleCloudErrorAsync(async () => await azure.Deployments
                .Define(deploymentName)
                .WithExistingResourceGroup(resourceGroup)
                .WithTemplate(templateContent)
                .WithParameters(JsonConvert.SerializeObject(settings))
                .WithMode(DeploymentMode.Incremental)
                .CreateAsync(cancellationToken, true), site, messages);

            await messages.ReportAsync(site, Messages.AzureSite_ResourcesDeployed);

            // The raw outputs are stored before they are parsed, so they stay on the site even if
            // a later step fails.
            await UpdateSiteAsync(site, new azureRecoverySite
            {
                deploymentResult = deployment.Outputs?.ToString(),
            });

            var output = deployment.GetDeploymentOutput();
            var machines = await GetMachinesAsync(azure, site, output, messages, cancellationToken);
            // Each VM returned by Azure becomes a site record. operatingSystem, originalDcName and
            // forceLargeDisk are not read from Azure; they are copied from the earlier record with
            // the same name, compared case-insensitively. forceLargeDisk defaults to false when no
            // earlier record exists.
            var vms = machines.Select(_ =>
            {
                var previousMachineState = site.deployedMachines?.FirstOrDefault(x => x.name.Equals(_.Name, StringComparison.InvariantCultureIgnoreCase));

                var result = new azureVirtualMachine
                {
                    name = _.Name,
                    vmId = _.VMId,
                    computerName = _.ComputerName,
                    size = _.Size?.Value,
                    resourceGroup = _.ResourceGroupName,
                    subscriptionId = azure.SubscriptionId,
                    publicIpAddresses = _.GetPrimaryNetworkInterface()?.IPConfigurations
                        ?.Select(a => a.Value.GetPublicIPAddress()?.IPAddress).Where(a => a is not null).ToArray(),
                    internalIpAddresses = _.GetPrimaryNetworkInterface()?.IPConfigurations
                        ?.Select(a => a.Value.PrivateIPAddress).Where(a => a is not null).ToArray(),
                    operatingSystem = previousMachineState?.operatingSystem,
                    originalDcName = previousMachineState?.originalDcName,
                    forceLargeDisk = previousMachineState?.forceLargeDisk ?? false,
                };

                return result;
            }).ToArray();

            // Setting lastDeployedDateTime here switches InitializeResourceGroup to its
            // redeployment branch on the next run. The relay and storage values come from the
            // parsed deployment output.
            await UpdateSiteAsync(site, new azureRecoverySite
            {
                lastDeployedDateTime = DateTime.UtcNow,
                relayConnectionString = output?.relayConnectionString,
                storageAccountName = output?.storageAccountName,
                storageAccountKey = output?.storageAccountKey,
                deployedMachines = vms,
            });

            _logger.Info("Listen for relay endpoint");
            // Registers the connection string from the deployment output as a listener URL prefix.
            // DisconnectRelayAsync removes it again.
            await ListenRelayAsync(output.relayConnectionString);
            await messages.ReportAsync(site, Messages.AzureSite_RelayListening);
            cancellationToken.ThrowIfCancellationRequested();

            _logger.Info("Installing agents on VMs");
            // Waits for all machines in parallel. TryWaitForMachineStartAsync returns null for a
            // machine that is neither running nor starting, and those are filtered out. If none
            // remain, agent installation is skipped and the site is still returned.
            machines = await Task.WhenAll(machines.Select(vm => TryWaitForMachineStartAsync(vm, cancellationToken)));
            var runningMachines = machines.Where(vm => vm is not null);
            if (runningMachines.Any())
            {
                await _azureAgentManagement.InstallAgentsAsync(runningMachines, site, messages, cancellationToken);
            }

            return site;
        }

        /// <summary>
        /// Deallocates the site's machines. It throws a bad request when the site has machines but
        /// none are running or starting, and does nothing when no machines are found at all.
        /// </summary>
        public async Task ShutdownAzureSiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken,
            IActionMessages messages)
        {
            var machines = await GetMachinesAsync(siteId, messages, cancellationToken);
            var vms = machines.Where(vm => vm.PowerState == PowerState.Running || vm.PowerState == PowerState.Starting).ToArray();

            if (machines.Any() && !vms.Any())
            {
                throw new BadRequestException(Errors.AzureSite_CannotShutdown);
            }

            if (vms.Any())
            {
                // Tasks are started for all machines, not only the running ones.
                // ShutdownMachineAsync skips machines already deallocated, so stopped but still
                // allocated machines get deallocated too. Without waitForCompletion the method
                // returns as soon as the tasks are started.
                var tasks = machines.Select(vm => ShutdownMachineAsync(vm, messages, cancellationToken)).ToArray();
                if (waitForCompletion)
                {
                    await Task.WhenAll(tasks);
                }
            }
        }

        /// <summary>
        /// Mirrors ShutdownAzureSiteAsync. It throws a bad request when machines exist but all are
        /// running or starting, and does nothing when none are found.
        /// </summary>
        public async Task StartAzureSiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken, 
            IActionMessages messages)
        {
            var machines = await GetMachinesAsync(siteId, messages, cancellationToken);
            var vms = machines.Where(vm => vm.PowerState != PowerState.Running && vm.PowerState != PowerState.Starting)
                .ToArray();

            if (machines.Any() && !vms.Any())
            {
                throw new BadRequestException(Errors.AzureSite_CannotStart);
            }

            if (vms.Any())
            {
                // StartMachineAsync skips machines already running or starting, so only the
                // stopped ones are started. Without waitForCompletion the method returns once the
                // tasks are started.
                var tasks = machines.Select(vm => StartMachineAsync(vm, messages, cancellationToken)).ToArray();
                if (waitForCompletion)
                {
                    await Task.WhenAll(tasks);
                }
            }
        }

        /// <summary>
        /// Uses the power state read when the machine was retrieved. When messages is null, nothing
        /// is reported.
        /// </summary>
        private async Task ShutdownMachineAsync(IVirtualMachine vm, IActionMessages messages, CancellationToken cancellationToken)
        {
            if (vm.PowerState != PowerState.Deallocated)
            {
                if (messages is not null)
                {
                    await messages.ReportAsync(Messages.AzureSite_ShuttingDownMachine, vm.Name);
                }

                await vm.DeallocateAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Uses the power state read at retrieval and skips reporting when messages is null.
        /// </summary>
        private async Task StartMachineAsync(IVirtualMachine vm, IActionMessages messages, CancellationToken cancellationToken)
        {
            if (vm.PowerState != PowerState.Running && vm.PowerState != PowerState.Starting)
            {
                if (messages is not null)
                {
                    await messages.ReportAsync(Messages.AzureSite_StartingMachine, vm.Name);
                }

                await vm.StartAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Polls a starting machine once a second for at most three minutes, refreshing its state
        /// each time. It stops early on any other state or on an error while refreshing. The
        /// machine is returned if it ends running or still starting, otherwise null. Cancellation
        /// during the delay throws inside the try, is caught like a refresh error, and is raised
        /// again by ThrowIfCancellationRequested after the loop.
        /// </summary>
        private async Task<IVirtualMachine> TryWaitForMachineStartAsync(IVirtualMachine machine, CancellationToken cancellationToken)
        {
            var stopwait = DateTime.UtcNow + TimeSpan.FromMinutes(3);
            while (DateTime.UtcNow < stopwait)
            {
                try
                {
                    if (machine.PowerState == PowerState.Starting)
                    {
                        await Task.Delay(1000, cancellationToken);
                        await machine.RefreshAsync(cancellationToken);
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn("Failed to retrieve VM state", e);
                    break;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            return machine?.PowerState == PowerState.Running || machine?.PowerState == PowerState.Starting ? machine : null;
        }

        /// <summary>
        /// Decides whether the site's resource group may be used. A first deployment is marked by
        /// lastDeployedDateTime still being DateTime.MinValue. In that case an existing group is
        /// accepted only if it holds no deployments or holds one with this site's deployment name,
        /// and a missing group is created in the site's region. On a later deployment the group
        /// must already exist.
        /// </summary>
        private async Task<IResourceGroup> InitializeResourceGroup(IAzure azure, azureRecoverySite site, string deploymentName, IActionMessages messages, CancellationToken cancellationToken)
        {
            await messages.ReportAsync(site, Messages.AzureSite_ResourceGroupPreparing, site.resourceGroup);
            var resourceGroupExists = await azure.ResourceGroups.ContainAsync(site.resourceGroup, cancellationToken);
            IResourceGroup resourceGroup;
            if (site.lastDeployedDateTime == DateTime.MinValue)
            {
                if (resourceGroupExists)
                {
                    var existingDeployments = await azure.Deployments.ListByResourceGroupAsync(site.resourceGroup, true, cancellationToken);
                    // Example: a group holding only this site's earlier deployment, left by a
                    // failed first attempt, passes. A group holding deployments but none with this
                    // name is rejected.
                    if (existingDeployments.Any() && !existingDeployments.Any(x => x.Name == deploymentName))
                    {
                        throw new BadRequestException(string.Format(Errors.AzureSite_ResourceGroupExists,
                            site.resourceGroup));
                    }

                    resourceGroup = await azure.ResourceGroups.GetByNameAsync(site.resourceGroup, cancellationToken);
                    await messages.ReportAsync(site, Messages.AzureSite_ResourceGroupFound, site.resourceGroup);
                }
                else
                {
                    resourceGroup = await azure.ResourceGroups
                        .Define(site.resourceGroup)
                        .WithRegion(Region.Create(site.region))
                        .CreateAsync(cancellationToken, true);
                    await messages.ReportAsync(site, Messages.AzureSite_ResourceGroupCreated, site.resourceGroup);
                }
            }
            else
            {
                if (!resourceGroupExists)
                {
                    throw new BadRequestException(string.Format(Errors.AzureSite_ResourceGroupNotFound,
                        site.resourceGroup));
                }

                resourceGroup = await azure.ResourceGroups.GetByNameAsync(site.resourceGroup, cancellationToken);
                await messages.ReportAsync(site, Messages.AzureSite_ResourceGroupFound, site.resourceGroup);
            }

            return resourceGroup;
        }

        /// <summary>
        /// Sends the partial update to the service first and merges it into the in-memory site only
        /// after that succeeds, so a failed write leaves the local object unchanged.
        /// </summary>
        private async Task UpdateSiteAsync(azureRecoverySite existingSite, azureRecoverySite update)
        {
            await _requestService.UpdateNoResponseAsync(existingSite.objectPath, update, true);
            existingSite.Merge(update);
        }

        /// <summary>
        /// Also resets lastHealthCheckResult to none on every status change. Errors are logged and
        /// swallowed, so a status write never fails the calling operation.
        /// </summary>
        private async Task UpdateSiteDeploymentStatusAsync(azureRecoverySite existingSite, azureSiteDeploymentStatus status)
        {
            try
            {
                var desiredSiteChanges = new azureRecoverySite
                {
                    deploymentStatus = status,
                    lastHealthCheckResult = executionResult.none
                };

                await UpdateSiteAsync(existingSite, desiredSiteChanges);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to update site statue. Site: {existingSite?.name}", e);
            }
        }

        private async Task<VMDescriptor[]> PrepareVMsList(IAzure azure, Region region, IEnumerable<azureVirtualMachine> vmConfigs, string subnet, CancellationToken cancellationToken)
        {
            var vmImageMap = _vmImageMapperFactory.CreateInstance(azure, region, cancellationToken);
            var descriptors = new List<VMDescriptor>();
            foreach (var vmConfig in vmConfigs ?? Enumerable.Empty<azureVirtualMachine>())
            {
                var ipAddress = vmConfig.internalIpAddresses?.FirstOrDefault(x => IpAddressHelper.IsAddressInSubnet(x, subnet));
                var descriptor = new VMDescriptor
                {
                    name = vmConfig.name,
                    size = vmConfig.size,
                    ipAddress = ipAddress ?? "",
                    allocationMethod = ipAddress is not null ? VMDescriptor.IPAllocationMethod.Static : VMDescriptor.IPAllocationMethod.Dynamic,
                    image = await vmImageMap.GetImageAsync(vmConfig.operatingSystem ?? "", !vmConfig.forceLargeDisk, false)
                };

                descriptors.Add(descriptor);
            }

            // OrderBy is stable, so machines with the same allocation method keep their configured
            // order. The two groups follow the enum's order.
            return descriptors.OrderBy(x => x.allocationMethod).ToArray();
        }

        /// <summary>
        /// Accepts every credential without any check and completes at once.
        /// </summary>
        public Task ValidateCredentials(tokenCredential credentials)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks the admin user name and password on a site object against the regular expression
        /// lists from the VM settings, and only for fields that are set. The user name is trimmed
        /// before matching; the password is matched as given.
        /// </summary>
        public async Task ValidateSiteProperties(GraphObject site)
        {
            _azureVMSettings ??= await _azureVMSettingsLoader.LoadSettingsAsync();
            if (site.IsValueSet(nameof(azureRecoverySite.adminUserName)) &&
                !CheckStringMatch(site.Get<string>(nameof(azureRecoverySite.adminUserName), null).Trim(),
                    _azureVMSettings.adminNameRestrictions))
            {
                throw new ArgumentException(Errors.AzureSite_AdminUserNameInvalid);
            }

            if (site.IsValueSet(nameof(azureRecoverySite.adminPassword)) && !CheckStringMatch(
                    site.Get<string>(nameof(azureRecoverySite.adminPassword), null),
                    _azureVMSettings.adminPasswordRestrictions))
            {
                throw new ArgumentException(Errors.AzureSite_AdminPasswordInvalid);
            }
        }

        /// <summary>
        /// Every pattern must match somewhere in the input, since Regex.IsMatch needs a full match
        /// only when the pattern is anchored. An empty pattern list accepts any input.
        /// </summary>
        private static bool CheckStringMatch(string input, string[] conditions)
        {
            return conditions.All(x => Regex.IsMatch(input, x));
        }

        /// <summary>
        /// Adds the connection string to the relay options' URL prefixes.
        /// </summary>
        private async Task ListenRelayAsync(string connectionString)
        {
            await _relayOptions.Value.UrlPrefixes.AddAsync(connectionString);
        }

        /// <summary>
        /// Removes a connection string earlier added by ListenRelayAsync from the relay URL
        /// prefixes.
        /// </summary>
        public async Task DisconnectRelayAsync(string connectionString)
        {
            await _relayOptions.Value.UrlPrefixes.RemoveAsync(connectionString);
        }

        /// <summary>
        /// Loads the site with its subscription credentials, builds a client for it and reads the
        /// stored deployment output before collecting the machines.
        /// </summary>
        private async Task<IEnumerable<IVirtualMachine>> GetMachinesAsync(string siteId, IActionMessages messages, CancellationToken cancellationToken)
        {
            var site = await GetSiteAsync(siteId);
            var azure = await GetAzureClientAsync(site);
            var output = site.GetDeploymentOutput();

            return await GetMachinesAsync(azure, site, output, messages, cancellationToken);
        }

        /// <summary>
        /// Collects the site's virtual machines from two sources: resource ids listed in the
        /// deployment output, and machine names recorded on the site, looked up in the site's
        /// resource group. Id lookups run first, in parallel. Names already matched by a found
        /// machine are skipped, and the remaining names are looked up in parallel. A failed lookup
        /// is logged, reported as a warning when messages is not null, and left out.
        /// </summary>
        private async Task<IEnumerable<IVirtualMachine>> GetMachinesAsync(IAzure azure,
            azureRecoverySite site, DeploymentOutput deploymentOutput, IActionMessages messages, CancellationToken token)
        {
            // The sets drop duplicate ids and names before any lookup.
            var deployed = new HashSet<string>();
            var previouslyDeployed = new HashSet<string>();
            if (deploymentOutput?.virtualMachines.Any() == true)
            {
                deployed.UnionWith(deploymentOutput?.virtualMachines);
            }
            
            if (site?.deployedMachines?.Any() == true)
            {
                previouslyDeployed.UnionWith(site.deployedMachines.Select(a => a.name).Where(a => !string.IsNullOrEmpty(a)));
            }

            var result = new List<IVirtualMachine>();
            if (deployed.Any())
            {
                var vms = await Task.WhenAll(deployed.Select(async vmId =>
                {
                    try
                    {
                        return await azure.VirtualMachines.GetByIdAsync(vmId, token);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn($"Failed to get VM {vmId}", e);
                        if (messages is not null)
                        {
                            await messages.ReportWarningAsync(site, Messages.AzureSite_VmRetrievalFailed, vmId, e.Message);
                        }
                    }
                    return null;
                }));
                result.AddRange(vms.Where(a => a is not null));
            }

            if (previouslyDeployed.Any())
            {
                var vms = await Task.WhenAll(previouslyDeployed.Select(async vmName =>
                {
                    try
                    {
                        // result is only read here; it does not change until all name lookups have
                        // finished.
                        if (result.Any(a => a.Name.Is(vmName)))
                        {
                            return null;
                        }

                        return await azure.VirtualMachines.GetByResourceGroupAsync(site.resourceGroup, vmName, token);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn($"Failed to get VM {vmName}", e);
                        if (messages is not null)
                        {
                            await messages.ReportWarningAsync(site, Messages.AzureSite_VmRetrievalFailed, vmName, e.Message);
                        }
                    }
                    return null;
                }));
                result.AddRange(vms.Where(a => a is not null));
            }

            // A machine found through both routes is kept once per VMId, the first occurrence
            // winning.
            return result.DistinctBy(a => a.VMId).ToArray();
            
        }

        /// <summary>
        /// Removes a site's resources in three steps: managed hosts linked to the site, then the
        /// temporary storage object and its credential, then the Azure resource group. Host and
        /// resource group failures become log entries or warnings and do not stop the method.
        /// Errors while loading the site or deleting storage propagate. messages is used without a
        /// null check.
        /// </summary>
        public async Task DeleteSiteResourcesAsync(string siteId, IActionMessages messages)
        {
            var site = await _requestService.GetAsync<azureRecoverySite>(GraphPath.Build(GraphPath.RecoverySites, siteId), expandOptions: new[] { new ExpandOption("subscription", "storage") });
            _logger.Info($"Deleting managed hosts linked to site {site.name}");
            var hosts = await _requestService.SearchAllAsync<managedHost>(GraphPath.Build(site.objectPath, nameof(azureRecoverySite.hosts)));
            // Hosts are deleted in parallel. DeleteHostAsync swallows each failure, so this await
            // does not throw for a single host.
            await Task.WhenAll(hosts.Select(x => DeleteHostAsync(x, messages)));

            if (site.storage?.objectPath is not null)
            {
                _logger.Info($"Deleting storage {site.storage}");
                await messages.ReportAsync(Messages.AzureSite_DeletingTemporaryStorage, site.storage?.name);
                // The credential is read before the storage object is deleted, because its path
                // lies under the storage object.
                var storageCreds = await _requestService.TryGetAsync<passwordCredential>(GraphPath.Build(site.storage?.objectPath, nameof(directoryObject.credential)));
                await _requestService.DeleteAsync(site.storage.objectPath);

                // The credential is deleted only when its name equals the site's
                // storageAccountName.
                if (storageCreds is not null && storageCreds.name == site.storageAccountName)
                {
                    await messages.ReportAsync(Messages.AzureSite_DeletingStorageAccountCredentials, storageCreds.name);
                    _logger.Info($"Deleting storage creds {storageCreds}");
                    await _requestService.DeleteAsync(storageCreds.objectPath);
                }
            }

            try
            {
                // A missing group means there is nothing to delete. Any error here, including from
                // the lookup, is reported as a warning.
                var rg = await _azureResourceService.GetResourceGroupAsync(site.subscription.id, site.resourceGroup);
                if (rg is not null)
                {
                    await messages.ReportAsync(Messages.AzureSite_DeletingResourceGroup, site.resourceGroup);
                    await _azureResourceService.DeleteResourceGroupAsync(site.subscription.id, site.resourceGroup);
                }
            }
            catch (Exception e)
            {
                await messages.ReportWarningAsync(Errors.AzureSite_ResourceGroupDeletionFailed, site.resourceGroup, e.Message);
            }
        }

        /// <summary>
        /// Runs the graph delete action for one host with uninstallAgent false and
        /// unregisterBackups true. Errors, including from a null host, are logged as warnings and
        /// swallowed so the other hosts are still processed.
        /// </summary>
        private async Task DeleteHostAsync(managedHost host, IActionMessages messages)
        {
            try
            {
                await messages.ReportAsync(Messages.AzureSite_DeletingHost, host?.name);
                var deletePath = GraphPath.Build(GraphPath.ManagedHosts, host.id, "cyverex.graph.delete");
                Dictionary<string,object> parameters = new() { { nameof(Models.IDeletable.uninstallAgent), false }, { nameof(Models.IDeletable.unregisterBackups), true } };
                await _requestService.ExecuteActionAsync(deletePath, parameters);
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to delete host {host?.name}", e);
            }
        }

        /// <summary>
        /// Handles only CloudException: it is logged, each detail is reported to the site's
        /// messages, and it is rethrown with its stack intact. Other exceptions pass through
        /// unchanged.
        /// </summary>
        private async Task<T> HandleCloudErrorAsync<T>(Func<Task<T>> operation, azureRecoverySite site, IActionMessages messages)
        {
            try
            {
                return await operation();
            }
            catch (CloudException ce)
            {
                LogCloudException(ce);
                if (ce.Body?.Details is not null)
                {
                    await ReportCloudErrorsAsync(ce.Body.Details, site, messages);                    
                }

                throw;
            }
        }

        /// <summary>
        /// Serializing the error body can throw; in that case the exception is logged without the
        /// body.
        /// </summary>
        private void LogCloudException(CloudException e)
        {
            try
            {
                _logger.Warn($"Cloud exception occurred: {JsonConvert.SerializeObject(e.Body)}", e);
            }
            catch
            {
                _logger.Warn($"Cloud exception occurred", e);
            }
        }

        /// <summary>
        /// A detail message may itself be JSON. When it parses and has error.message, that text is
        /// reported; otherwise the raw message is. Example: a detail of {"error":{"message":"Quota
        /// exceeded"}} reports Quota exceeded, while plain text is reported as is.
        /// </summary>
        private async Task ReportCloudErrorsAsync(IEnumerable<CloudError> errors, azureRecoverySite site, IActionMessages messages)
        {
            foreach (var error in errors.Select(x => x.Message).Where(x => !string.IsNullOrEmpty(x)))
            {
                var message = error;
                try
                {
                    var jerror = JObject.Parse(error);
                    message = jerror.SelectToken("error.message")?.ToString();
                }
                catch { }
                await messages.ReportErrorAsync(site, Errors.GenericErrorMessage, message ?? error);
            }
        }

        /// <summary>
        /// Uses the subscription already on the site when its credentials are loaded; otherwise it
        /// fetches the subscription with credentials expanded.
        /// </summary>
        private async Task<IAzure> GetAzureClientAsync(azureRecoverySite site)
        {
            var subscription = site.subscription;

            if (subscription?.credentials is null)
            {
                subscription = await _requestService.GetAsync<azureSubscription>(GraphPath.Build(site.objectPath, "subscription"),
                    expandOptions: new[] { new ExpandOption(nameof(azureSubscription.credentials)) });
            }

            return await _azureClientFactory.CreateSubscriptionClientAsync(subscription);
        }

        /// <summary>
        /// Always fetches the subscription with credentials, so GetAzureClientAsync can use it
        /// without a second request.
        /// </summary>
        private async Task<azureRecoverySite> GetSiteAsync(string siteId)
        {
            var site = await _requestService.GetAsync<azureRecoverySite>(GraphPath.Build(GraphPath.RecoverySites, siteId));

            site.subscription = await _requestService.GetAsync<azureSubscription>(GraphPath.Build(site.objectPath, "subscription"),
                expandOptions: new[] { new ExpandOption(nameof(azureSubscription.credentials)) });

            return site;
        }

        /// <summary>
        /// True only when at least one machine is found and every found machine is running or
        /// starting. Machines whose lookup failed are left out of the check. Any other error gives
        /// false after a warning.
        /// </summary>
        public async Task<bool> IsStartedAsync(string siteId, CancellationToken cancellationToken, IActionMessages messages = null)
        {
            try
            {
                var vms = await GetMachinesAsync(siteId, messages, cancellationToken);
                return vms.Any() && vms.All(vm => vm.PowerState == PowerState.Running || vm.PowerState == PowerState.Starting);
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to determine power state of site " + siteId, e);
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is no current execution context.
        /// </summary>
        private IActionMessages GetContextMessages()
        {
            return _executionContextService.Get()?.Messages;
        }
    }
}

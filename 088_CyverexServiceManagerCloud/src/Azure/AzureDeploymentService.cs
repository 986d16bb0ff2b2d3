/*
 * Deploys, starts, stops, checks and tears down a cloud recovery site on Azure.
 * DeployRecoverySiteAsync wraps DeployAsync with status updates. DeployAsync prepares or reuses
 * the resource group, splits the site's virtual network range into two subnets and builds a
 * parameter object with VM descriptors. It then runs an incremental template deployment, writes
 * the outputs back to the site, registers the relay connection string, waits for machines to start
 * and hands the running ones to agent installation. Power operations and IsStartedAsync find the
 * site's machines both by deployment output IDs and by stored names. DeleteSiteResourcesAsync
 * removes linked hosts, the storage entry and its credential, and the resource group.
 */
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.ResourceManager.Fluent.Models;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Azure.Relay.AspNetCore;
using Microsoft.Extensions.Options;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IExecutionContextService = Cyverex.ServiceManager.Service.Contracts.IExecutionContextService;
using IAzure = Microsoft.Azure.Management.Fluent.IAzure;
using Task = System.Threading.Tasks.Task;
namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Holds no per-deployment state; each call receives or loads the site object, and
    /// UpdateSiteAsync changes that object in place, so callers see new values on the same instance
    /// they passed in.
    /// </summary>
    internal class AzureDeploymentService : IAzureDeploymentService, ICloudSiteDeploymentService
    {
        #region Fields

        private readonly ILog _logger;
        private readonly IOptions<CloudRelayOptions> _relayOptions;
        private readonly IAzureResourcesClientFactory _cloudClientFactory;
        private readonly IRequestService _requestService;
        private readonly GraphEndpoint _azureRmEndpoint;
        private readonly IAuthenticationUrl _consentUrlBuilder;
        private readonly IAzureResourceService _cloudResourceService;
        private readonly IFactory<IAzureVMImageMapper> _vmImageMapperFactory;
        private readonly IAzureSettingsLoader _cloudSettingsLoader;
        private readonly IAzureAgentManagementService _cloudAgentManagement;
        private readonly IExecutionContextService _executionContextService;
        private readonly IMessagesService _messageService;
        private readonly IPasswordGenerator _passwordGenerator;
        /// <summary>
        /// Loaded on the first ValidateSiteProperties call and reused afterwards; two concurrent
        /// first calls may both load it, and the last assignment is kept.
        /// </summary>
        private VMSettings _cloudVMSettings;

        #endregion

        #region Constructors

        public AzureDeploymentService(
            IExecutionContextService executionContextService,
            IAzureAgentManagementService cloudAgentManagement,
            IOptions<CloudRelayOptions> relayOptions,
            IAzureResourcesClientFactory cloudClientFactory,
            IAuthenticationUrl consentUrlBuilder,
            IServiceEndpoints serviceEndpoints,
            IRequestService requestService,
            IAzureResourceService cloudResourceService,
            IFactory<IAzureVMImageMapper> vmImageMapperFactory,
            IAzureSettingsLoader cloudSettingsLoader,
            IMessagesService messageService,
            IPasswordGenerator passwordGenerator,
            ILog logger)
        {
            _cloudAgentManagement       = cloudAgentManagement;
            _relayOptions               = relayOptions;
            _cloudClientFactory         = cloudClientFactory;
            _consentUrlBuilder          = consentUrlBuilder;
            _requestService             = requestService;
            _cloudResourceService       = cloudResourceService;
            // Resolved once at construction; its Resource value is the audience passed to the
            // consent URL builder in GetGrantConsentUrlAsync.
            _azureRmEndpoint            = serviceEndpoints.GetServiceEndpoint("AzureRM");
            _logger                     = logger;
            _vmImageMapperFactory       = vmImageMapperFactory;
            _cloudSettingsLoader        = cloudSettingsLoader;
            _executionContextService    = executionContextService;
            _messageService             = messageService;
            _passwordGenerator          = passwordGenerator;
        }

        #region Public Methods

        /// <inheritdoc />
        public Task<string> GetGrantConsentUrlAsync(string accountName, string appUrl) =>
            Task.FromResult(_consentUrlBuilder.GetConsentUrl(
                "common",
                accountName,
                appUrl,
                null,
                _azureRmEndpoint.Resource));

        /// <summary>
        /// Status goes to inProgress and then to completed on success; any exception marks the site
        /// failed, is logged and is rethrown. Status writes swallow their own errors, so a failed
        /// status update never replaces the deployment's result or exception.
        /// </summary>
        public async Task<cloudRecoverySite> DeployRecoverySiteAsync(cloudRecoverySite site, failedSiteAction failureAction, CancellationToken cancellationToken, IActionMessages messages)
        {
            try
            {
                //Link messages to deployment messages

                var msgPath = GraphPath.Build(site.objectPath, nameof(cloudRecoverySite.deploymentMessages));

                // Clears earlier messages at the site's deploymentMessages path before linking new
                // ones, so a redeploy starts with an empty message list. When no messages object
                // is passed, the one from the current execution context is used.
                await _messageService.UnlinkMessagesAsync(msgPath);
                messages = _messageService.CreateLinkedMessages(messages ?? GetContextMessages(), msgPath);

                await UpdateSiteDeploymentStatusAsync(site, cloudSiteDeploymentStatus.inProgress);
                var result = await DeployAsync(site, cancellationToken, messages);
                await UpdateSiteDeploymentStatusAsync(site, cloudSiteDeploymentStatus.completed);
                return result;
            }
            catch (Exception ex)
            {
                await UpdateSiteDeploymentStatusAsync(site, cloudSiteDeploymentStatus.failed);
                _logger.Error($"Failed to deploy site {site}", ex);
                throw;
            }
        }

        /// <summary>
        /// The deployment name is fixed per site id, so a redeploy reuses the same name;
        /// InitializeResourceGroup relies on that to recognise this site's own earlier deployment
        /// in an existing group.
        /// </summary>
        private async Task<cloudRecoverySite> DeployAsync(cloudRecoverySite site, CancellationToken cancellationToken, IActionMessages messages)
        {
            var deploymentName = "guardianDeployment-" + site.id;

            // The connection is resolved first because both resource group preparation and VM
            // image lookup need it.
            var connection = await GetConnectionAsync(site);
            var resourceGroup = await InitializeResourceGroup(connection, site, deploymentName, messages, cancellationToken);

            var (subnetDefaultIpRange, subnetBastionIpRange) = GetSubnetRanges(site.vnetAddresses);

            // The whole object is serialised with JsonConvert and passed as the template
            // parameters.
            var settings = new DeploymentParams
            {
                region = site.region,
                uniqueResourcePrefix = site.uniqueResourcePrefix,
                vnetIpRange = site.vnetAddresses,
                deployBastion = site.deployBastion,
                deployVmPublicIp = site.deployVmPublicIp,
                adminUserName = site.adminUserName,
                adminPassword = site.adminPassword,
                subnetDefaultIpRange = subnetDefaultIpRange,
                subnetBastionIpRange = subnetBastionIpRange
            };
        
                // Machines with a stored address inside the default subnet get static allocation;
                // the rest are dynamic, see PrepareVMsList.
                settings.virtualMachines = await PrepareVMsList(connection, Region.Create(site.region), site.deployedMachines, settings.subnetDefaultIpRange, cancellationToken);

                var templateContent = await _cloudSettingsLoader.LoadDeploymentTemplateAsync();

                _logger.Info("Deploying Azure resources");
                // Last explicit cancellation check before the long-running deployment; from here
                // the token is only passed into the deployment call.
                cancellationToken.ThrowIfCancellationRequested();

                // Deploy resources
                await messages.ReportAsync(site, Messages.RecoverySite_ResourcesDeploying);

                // Incremental mode keeps resources in the group that the template does not
                // mention. On a CloudException, its detail messages are reported before it is
                // rethrown to DeployRecoverySiteAsync, which then marks the site failed.
                var deployment = await HandleCloudErrorAsync(async () =>
                        await connection.Deployments
                            .Define(deploymentName)
                            .WithExistingResourceGroup(resourceGroup)
                            .WithTemplate(templateContent)
                            .WithParameters(JsonConvert.SerializeObject(settings))
                            .WithMode(DeploymentMode.Incremental)
                            .CreateAsync(cancellationToken), 
                    site, 
                    messages);
      

                await messages.ReportAsync(site, Messages.RecoverySite_ResourcesDeployed);
                // The raw outputs are stored before they are parsed, so they remain on the site
                // even if later steps fail; with no outputs, deploymentResult is null.
                await UpdateSiteAsync(site, new azureRecoverySite(){deploymentResult = deployment.Outputs?.ToString() });

                // The parsed outputs supply the VM ids, the relay connection string and the
                // storage account details used below.
                var output = deployment.GetDeploymentOutput();
                // Machines are found by the VM ids in the output and by the names in
                // site.deployedMachines; those that cannot be fetched are reported as warnings and
                // skipped.
                var machines = await GetMachinesAsync(connection, site, output, messages, cancellationToken);

                // Update deployment in site
                var deployedMachines = machines.Select(_ =>
                {
                    // Matches by name, ignoring case, to carry over fields the cloud does not
                    // report: operating system, original DC name and the large disk flag. A
                    // machine with no match gets null for the first two and false for the flag.
                    var original = site.deployedMachines.FirstOrDefault(x =>
                        x.name.Equals(_.Name, StringComparison.InvariantCultureIgnoreCase));

                    return new cloudVirtualMachine
                    {
                        name = _.Name,
                        vmId = _.VMId,
                        computerName = _.ComputerName,
                        size = _.Size,
                        resourceGroup = _.ResourceGroupName,
                        subscriptionId = connection.SubscriptionId,
                        publicIpAddresses = _.PublicIPAddresses,
                        internalIpAddresses = _.PrivateIPAddresses,
                        operatingSystem = original?.operatingSystem,
                        originalDcName = original?.originalDcName,
                        forceLargeDisk = original?.forceLargeDisk ?? false
                    };
                }).ToArray();

                // Records the deployment time. InitializeResourceGroup treats a
                // lastDeployedDateTime other than MinValue as an existing site, so from now on a
                // redeploy fails if the resource group is missing.
                await UpdateSiteAsync(site, new azureRecoverySite()
                {
                    lastDeployedDateTime = DateTime.UtcNow,
                    relayConnectionString = output?.relayConnectionString,
                    storageAccountName = output?.storageAccountName,
                    storageAccountKey = output?.storageAccountKey,
                    deployedMachines = deployedMachines
                });

                _logger.Info("Listen for relay endpoint");

                // Adds the connection string to the relay URL prefixes so the host listens through
                // the deployed relay; DisconnectRelayAsync removes it again.
                await ListenRelayAsync(output.relayConnectionString);

                await messages.ReportAsync(site, Messages.RecoverySite_RelayListening);

                cancellationToken.ThrowIfCancellationRequested();

                _logger.Info("Installing agents on VMs");

                // Start machines or skip empty ones
                machines = await Task.WhenAll(machines.Select(vm => TryWaitForMachineStartAsync(vm, cancellationToken)));

                // Install agents
                var validMachines = machines.Where(vm => vm != null);

                // When no machine is running, agent installation is skipped and the site is still
                // returned as deployed.
                if (validMachines.Any())
                {
                    await _cloudAgentManagement.InstallAgentsAsync(validMachines, site, messages, cancellationToken);
                }

            // The same instance that was passed in, updated in place by the UpdateSiteAsync
            // merges.
            return site;
        }

        /// <summary>
        /// Throws BadRequestException only when machines exist and none is running or starting;
        /// with no machines at all it does nothing. Once any machine is running, every machine is
        /// passed to ShutdownMachineAsync, which skips those already deallocated.
        /// </summary>
        public async Task ShutdownRecoverySiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken, IActionMessages messages)
        {
            var machines = (await GetMachinesAsync(siteId, messages, cancellationToken)).ToArray();

            // Shutdown
            var valid = machines.Where(vm => vm.PowerState == PowerState.Running || vm.PowerState == PowerState.Starting).ToArray();

            if (machines.Any() && !valid.Any())
            {
                throw new BadRequestException(Errors.RecoverySite_CannotShutdown);
            }

            if (valid.Any())
            {
                // The tasks start here regardless of waitForCompletion; with false they run on
                // unawaited, and this method does not observe their exceptions.
                var tasks = machines.Select(vm => ShutdownMachineAsync(vm, messages, cancellationToken)).ToArray();

                if (waitForCompletion)
                {
                    await Task.WhenAll(tasks);
                }
            }
        }

        /// <summary>
        /// Mirrors ShutdownRecoverySiteAsync: throws when every found machine is already running or
        /// starting; otherwise passes every machine to StartMachineAsync, which skips those already
        /// running or starting.
        /// </summary>
        public async Task StartRecoverySiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken, IActionMessages messages)
        {
            var machines = (await GetMachinesAsync(siteId, messages, cancellationToken)).ToArray();

            // Start
            var valid = machines.Where(vm => vm.PowerState != PowerState.Running && vm.PowerState != PowerState.Starting).ToArray();

            if (machines.Any() && !valid.Any())
            {
                throw new BadRequestException(Errors.RecoverySite_CannotStart);
            }

            if (valid.Any())
            {
                var tasks = machines.Select(vm => StartMachineAsync(vm, messages, cancellationToken)).ToArray();

                if (waitForCompletion)
                {
                    await Task.WhenAll(tasks);
                }
            }
        }

        /// <summary>
        /// True only when at least one machine was found and every found machine is running or
        /// starting. Machines that could not be fetched are left out of the check. A lookup failure
        /// is logged as a warning and gives false.
        /// </summary>
        public async Task<bool> IsStartedAsync(string siteId, CancellationToken cancellationToken, IActionMessages messages = null)
        {
            try
            {
                var machines = await GetMachinesAsync(siteId, messages, cancellationToken);

                return machines.Any() && machines.All(vm =>
                        vm.PowerState == PowerState.Running ||
                        vm.PowerState == PowerState.Starting);
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to determine power state of site " + siteId, ex);
            }

            return false;
        }

        #endregion

        #region Private

        private static (string subnetDefaultIpRange, string subnetBastionIpRange) GetSubnetRanges(string vnetRange)
        {
            var (address, prefixLength) = IpAddressHelper.SplitRange(vnetRange);
            var ip = IpAddressHelper.ToUInt32IpAddress(address);

            return ($"{IpAddressHelper.FromUInt32IpAddress(ip)}/{prefixLength + 1}",
                    IpAddressHelper.FromUInt32IpAddress(ip | (1u << (31 - prefixLength))) + "/26");
        }

        /// <summary>
        /// Deallocation is requested for any state other than deallocated, including machines that
        /// are already stopped. Messages are optional here.
        /// </summary>
        private async Task ShutdownMachineAsync(IVirtualMachineFacade vm, IActionMessages messages, CancellationToken cancellationToken)
        {
            if (vm.PowerState != PowerState.Deallocated)
            {
                if (messages != null)
                {
                    await messages.ReportAsync(Messages.RecoverySite_ShuttingDownMachine, vm.Name);
                }

                await vm.DeallocateAsync(cancellationToken);
            }
        }

        private async Task StartMachineAsync(IVirtualMachineFacade vm, IActionMessages messages, CancellationToken cancellationToken)
        {
            if (vm.PowerState != PowerState.Running && vm.PowerState != PowerState.Starting)
            {
                if (messages != null)
                {
                    await messages.ReportAsync(Messages.RecoverySite_StartingMachine, vm.Name);
                }

                await vm.StartAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Polls once a second while the machine reports Starting, refreshing its state, for at
        /// most three minutes. A failed refresh is logged and ends the loop with the last known
        /// state. Returns the machine if it is running or still starting, otherwise null, so
        /// stopped or deallocated machines are dropped from agent installation.
        /// </summary>
        private async Task<IVirtualMachineFacade> TryWaitForMachineStartAsync(IVirtualMachineFacade machine, CancellationToken cancellationToken)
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
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Failed to retrieve VM state", ex);
                }

                break;
            }

            // Also reached after a cancelled delay, because the catch above takes that exception
            // too; the cancellation surfaces here instead.
            cancellationToken.ThrowIfCancellationRequested();

            // Skip machine if failed
            return machine?.PowerState == PowerState.Running ||
                   machine?.PowerState == PowerState.Starting
                ? machine
                : null;
        }

        /// <summary>
        /// New site with no group: the group is created in the site's region. New site with an
        /// existing group: accepted only if the group has no deployments or has one named
        /// deploymentName, otherwise BadRequest. Existing site: the group must exist and is reused.
        /// </summary>
        private async Task<IResourceGroup> InitializeResourceGroup(IAzure azure, cloudRecoverySite site, string deploymentName, IActionMessages messages, CancellationToken cancellationToken)
        {
            IResourceGroup resourceGroup;
            await messages.ReportAsync(site, Messages.AzureSite_ResourceGroupPreparing, site.resourceGroup);
            var exists = await azure.ResourceGroups.ContainAsync(site.resourceGroup, cancellationToken);

            // A site counts as new until DeployAsync stores lastDeployedDateTime after a
            // successful template deployment.
            if (site.lastDeployedDateTime == DateTime.MinValue)
            {
                // New site
                if (exists)
                {
                    //Resource group name is taken by old deployment or other

                    var existingDeployments =
                        await azure.Deployments.ListByResourceGroupAsync(site.resourceGroup, true, cancellationToken);

                    // An empty group counts as free. A group holding a deployment with this site's
                    // name is taken as a rerun of the same site's earlier deployment.
                    if (existingDeployments.Any() && existingDeployments.All(x => x.Name != deploymentName))
                    {
                        //Resource group name is taken by another deployment, cancel the new deployment

                        throw new BadRequestException(
                            string.Format(Errors.AzureSite_ResourceGroupExists, site.resourceGroup));
                    }

                    //the deployment exists, connect to the original, disable resource recreation

                    resourceGroup = await azure.ResourceGroups.GetByNameAsync(site.resourceGroup, cancellationToken);
                    await messages.ReportAsync(site, Messages.AzureSite_ResourceGroupFound, site.resourceGroup);
                }
                else
                {
                    //Create the resource group

                    resourceGroup = await azure.ResourceGroups
                                        .Define(site.resourceGroup)
                                        .WithRegion(Region.Create(site.region))
                                        .CreateAsync(cancellationToken);

                    await messages.ReportAsync(site, Messages.AzureSite_ResourceGroupCreated, site.resourceGroup);
                }
            }
            else
            {
                // Update site
                if (!exists)
                {
                    //Resource group deleted, cancel the new deployment
                    throw new BadRequestException(
                        string.Format(Errors.AzureSite_ResourceGroupNotFound, site.resourceGroup));
                }

                //Resource exists, disable resource recreation
                resourceGroup = await azure.ResourceGroups.GetByNameAsync(site.resourceGroup, cancellationToken);
                await messages.ReportAsync(site, Messages.AzureSite_ResourceGroupFound, site.resourceGroup);
            }

            return resourceGroup;
        }

        /// <summary>
        /// Writes the partial update to the graph first and merges it into the in-memory site only
        /// after that succeeds, so a failed write leaves the local object unchanged.
        /// </summary>
        private async Task UpdateSiteAsync(cloudRecoverySite existingSite, cloudRecoverySite update)
        {
            await _requestService.UpdateNoResponseAsync(existingSite.objectPath, update, true, ExecutionFlow.SelfSynchronous);
            existingSite.Merge(update, true);
        }

        /// <summary>
        /// Also resets lastHealthCheckResult. Errors are logged and swallowed, so status tracking
        /// cannot change the outcome DeployRecoverySiteAsync reports.
        /// </summary>
        private async Task UpdateSiteDeploymentStatusAsync(cloudRecoverySite existingSite, cloudSiteDeploymentStatus status)
        {
            try
            {
                var update = new azureRecoverySite
                {
                    deploymentStatus = status,
                    lastHealthCheckResult = default(executionResult)
                };

                await UpdateSiteAsync(existingSite, update);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to update site statue. Site: " + existingSite?.name, ex);
            }
        }

        /// <summary>
        /// For each configured VM, the first stored internal address inside the default subnet
        /// becomes a static IP; without one, the address is empty and allocation is dynamic. The
        /// image comes from the operating system name, or an empty string, with forceLargeDisk
        /// inverted into the mapper's second argument. Sorting by the numeric allocation method
        /// keeps input order within each group, since OrderBy is stable.
        /// </summary>
        private async Task<VMDescriptor[]> PrepareVMsList(IAzure azure, Region region, IEnumerable<cloudVirtualMachine> vmConfigs, string subnet, CancellationToken cancellationToken)
        {
            // The factory takes its constructor arguments as an object array: connection, region
            // and token.
            var vmImageMap = _vmImageMapperFactory.CreateInstance(new object[] { azure, region, cancellationToken });
            var descriptors = new List<VMDescriptor>();

            foreach (var vmConfig in vmConfigs)
            {
                var ipAddress = vmConfig.internalIpAddresses?.FirstOrDefault(x => IpAddressHelper.IsAddressInSubnet(x, subnet));

                var descriptor = new VMDescriptor
                {
                    name = vmConfig.name,
                    size = vmConfig.size,
                    ipAddress = ipAddress ?? "",
                    allocationMethod = ipAddress != null
                        ? VMDescriptor.IPAllocationMethod.Static
                        : VMDescriptor.IPAllocationMethod.Dynamic
                };

                descriptor.image = await vmImageMap.GetImageAsync(vmConfig.operatingSystem ?? "", !vmConfig.forceLargeDisk, false);
                descriptors.Add(descriptor);
            }

            return descriptors.OrderBy(x => (int)x.allocationMethod).ToArray();
        }

        #endregion


        #region Validation
        /// <summary>
        /// Completes at once without inspecting the credentials.
        /// </summary>
        public Task ValidateCredentials(connectionCredential credentials)
        {
           //credentials are validated at subscription level
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks only fields that are set on the incoming object, so updates that leave out these
        /// fields pass. The user name is trimmed before matching; the password is matched as given.
        /// Each value must match every regex in the loaded restrictions; an empty restriction list
        /// accepts any value.
        /// </summary>
        public async Task ValidateSiteProperties(GraphObject site)
        {
            _cloudVMSettings ??= await _cloudSettingsLoader.LoadVMSettingsAsync();
            if (site.IsValueSet(nameof(cloudRecoverySite.adminUserName)) && !CheckStringMatch(
                       (site.Get<string>(nameof(cloudRecoverySite.adminUserName))).Trim(),
                       _cloudVMSettings.adminNameRestrictions))
            {
                throw new ArgumentException(Errors.RecoverySite_AdminUserNameInvalid);
            }

            if (site.IsValueSet(nameof(cloudRecoverySite.adminPassword)) && !CheckStringMatch(
                    site.Get<string>(nameof(cloudRecoverySite.adminPassword)),
                    _cloudVMSettings.adminPasswordRestrictions))
            {
                throw new ArgumentException(Errors.RecoverySite_AdminUserNameInvalid);
            }
        }

        /// <summary>
        /// Regex.IsMatch succeeds on a match anywhere in the input unless the pattern is anchored,
        /// so each pattern decides whether it constrains the whole string.
        /// </summary>
        private static bool CheckStringMatch(string input, string[] conditions)
        {
            return conditions.All(x => Regex.IsMatch(input, x));
        }

        #endregion

        private async Task ListenRelayAsync(string connectionString)
        {
            await _relayOptions.Value.UrlPrefixes.AddAsync(connectionString);
        }

        /// <summary>
        /// Counterpart to ListenRelayAsync; it takes the same connection string the site stores as
        /// relayConnectionString.
        /// </summary>
        public async Task DisconnectRelayAsync(string connectionString)
        {
            await _relayOptions.Value.UrlPrefixes.RemoveAsync(connectionString);
        }



        /// <summary>
        /// Reloads the site and its subscription with credentials from the graph, so power
        /// operations work from stored data rather than a caller's copy.
        /// </summary>
        private async Task<IEnumerable<IVirtualMachineFacade>> GetMachinesAsync(string siteId, IActionMessages messages, CancellationToken cancellationToken)
        {
            var site = await GetSiteAsync(siteId);
            var azure = await GetConnectionAsync(site);

            return await GetMachinesAsync(azure, site, site.GetDeploymentOutput(), messages, cancellationToken);
        }

        /// <summary>
        /// Collects VMs from two sources: ids in the deployment output are fetched in parallel
        /// first, then names from the site's deployedMachines are fetched from the site's resource
        /// group. Failed lookups are logged, reported as warnings when messages is given, and
        /// dropped.
        /// </summary>
        private async Task<IEnumerable<IVirtualMachineFacade>> GetMachinesAsync(IAzure azure, cloudRecoverySite site, DeploymentOutput deploymentOutput, IActionMessages messages, CancellationToken token)
        {
            var result = new List<IVirtualMachineFacade>();

            async Task<AzureVirtualMachineFacade> GetMachineByIdAsync(string vmId)
            {
                try
                {
                    return new AzureVirtualMachineFacade(
                        await azure.VirtualMachines.GetByIdAsync(vmId, token));
                }
                catch (Exception ex)
                {
                    _logger.Warn("Failed to get VM " + vmId, ex);

                    if (messages != null)
                    {
                        await messages.ReportWarningAsync(site, Messages.RecoverySite_VmRetrievalFailed, vmId, ex.Message);
                    }
                }

                return null;
            }

            async Task<AzureVirtualMachineFacade> GetMachineByNameAsync(string vmName)
            {
                try
                {
                    // Skips names already found by id, using the Is extension for the comparison.
                    // The name phase starts after the id results are added, so this check sees all
                    // of them.
                    return result.Any(a => a.Name.Is(vmName)) ? null :
                        new AzureVirtualMachineFacade(await azure.VirtualMachines.GetByResourceGroupAsync(site.resourceGroup, vmName, token));
                }
                catch (Exception ex)
                {
                    _logger.Warn("Failed to get VM " + vmName, ex);

                    if (messages != null)
                    {
                        await messages.ReportWarningAsync(site, Messages.RecoverySite_VmRetrievalFailed, vmName, ex.Message);
                    }
                }

                return null;
            }

            var existing = new HashSet<string>();
            var available = new HashSet<string>();

            // Both collections are sets, so repeated ids or names are fetched only once.
            if (deploymentOutput?.virtualMachines.Any() == true)
            {
                existing.UnionWith(deploymentOutput?.virtualMachines);
            }

            if (site?.deployedMachines?.Any() == true)
            {
                // Empty or null names are dropped before lookup.
                available.UnionWith(site.deployedMachines.Select(a => a.name).Where(a => !string.IsNullOrEmpty(a)));
            }

            if (existing.Any())
            {
                var foundById = (await Task.WhenAll(existing.Select(GetMachineByIdAsync))).Where(a => a != null);
                result.AddRange(foundById);
            }

            if (available.Any())
            {
                var foundByName = (await Task.WhenAll(available.Select(GetMachineByNameAsync))).Where(a => a != null);
                result.AddRange(foundByName);
            }

            // Removes machines found both by id and by a name that the check above did not catch.
            return result.DistinctBy(a => a.VMId).ToArray();
        }

        /// <summary>
        /// Calls the host's delete action, asking to unregister backups but leave the agent
        /// installed. Failures are logged and swallowed, so one host cannot stop deletion of the
        /// others or of the site's resources.
        /// </summary>
        private async Task DeleteHostAsync(managedHost host, IActionMessages messages)
        {
            try
            {
                await messages.ReportAsync(Messages.RecoverySite_DeletingHost, host.name);

                var uri = GraphPath.Build(GraphPath.ManagedHosts, host.id, "cyverex.graph.delete");
                var details = new Dictionary<string, object>
                {
                    {"uninstallAgent", false},
                    {"unregisterBackups", true}
                };

                await _requestService.ExecuteActionAsync(uri, details);
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to delete host " + host.name, ex);
            }
        }

        /// <summary>
        /// Deletes the linked managed hosts in parallel, then the storage entry, then its
        /// credential if the credential's name equals the site's storage account name, then the
        /// resource group. Host and resource group failures become warnings; storage and credential
        /// failures propagate and stop the steps after them.
        /// </summary>
        public async Task DeleteSiteResourcesAsync(string siteId, IActionMessages messages)
        {
            var includeStorage = GraphPath.Build(
                GraphPath.RecoverySites,
                siteId);

            // Subscription and storage are expanded in one request because both are needed below.
            var site = await _requestService.GetAsync<cloudRecoverySite>(includeStorage, options: new[] { new ExpandOption("subscription", "storage") });

            _logger.Info($"Deleting managed hosts linked to site {site.name}");

            var hostsUri = GraphPath.Build(site.objectPath, "hosts");
            var hosts = await _requestService.SearchAllAsync<managedHost>(hostsUri, flow: ExecutionFlow.PropagateSynchronous);

            await Task.WhenAll(hosts.Select(x => DeleteHostAsync(x, messages)));

            if (site.storage?.objectPath != null)
            {
                _logger.Info($"Deleting storage {site.storage}");
                await messages.ReportAsync(Messages.RecoverySite_DeletingTemporaryStorage, site.storage?.name);

                var credUri = GraphPath.Build(site.storage?.objectPath, nameof(networkStorage.credential));
                // Read before the storage entry is deleted, since the credential path lies under
                // the storage object.
                var credential = await _requestService.TryGetAsync<passwordCredential>(credUri, flow: ExecutionFlow.SelfSynchronous);

                await _requestService.DeleteAsync(site.storage.objectPath, flow: ExecutionFlow.SelfSynchronous);

                //Delete credentials

                if (credential != null && credential.name == site.storageAccountName)
                {
                    // Only a credential named like the site's storage account is removed;
                    // credentials with other names are kept.
                    await messages.ReportAsync(Messages.AzureSite_DeletingStorageAccountCredentials, credential.name);
                    _logger.Info($"Deleting storage creds {credential}");
                    await _requestService.DeleteAsync(credential.objectPath, flow: ExecutionFlow.SelfSynchronous);
                }
            }

            try
            {
                // Looked up by subscription id, region and name, and deleted only when found.
                if (await _cloudResourceService.GetResourceGroupAsync(
                        site.subscription.id,
                        site.region,
                        site.resourceGroup) != null)
                {
                    await messages.ReportAsync(Messages.AzureSite_DeletingResourceGroup, site.resourceGroup);
                    await _cloudResourceService.DeleteResourceGroupAsync(
                        site.subscription.id,
                        site.region,
                        site.resourceGroup);
                }
            }
            catch (Exception ex)
            {
                await messages.ReportWarningAsync(
                    Errors.AzureSite_ResourceGroupDeletionFailed,
                    site.resourceGroup,
                    ex.Message);
            }
        }
        /// <summary>
        /// Intercepts only CloudException: it is logged with its serialised body, its detail
        /// messages are reported as errors, and it is rethrown with its original stack. Other
        /// exceptions pass through untouched.
        /// </summary>
        private async Task<T> HandleCloudErrorAsync<T>(Func<Task<T>> operation, cloudRecoverySite site, IActionMessages messages)
        {
            try
            {
                return await operation();
            }
            catch (CloudException ex)
            {
                LogCloudException(ex);

                if (ex.Body?.Details != null)
                {
                    await ReportCloudErrorsAsync(ex.Body.Details, site, messages);
                }
                throw;
            }
        }

        /// <summary>
        /// Serialising the body can fail; the fallback logs the exception without the body, so a
        /// serialisation error is not raised from here.
        /// </summary>
        private void LogCloudException(CloudException e)
        {
            try
            {
                _logger.Warn("Cloud exception occurred: "+ JsonConvert.SerializeObject(e.Body), e);
            }
            catch
            {
                _logger.Warn("Cloud exception occurred", e);
            }
        }

        /// <summary>
        /// Each non-empty detail message may itself be JSON. When it parses and contains
        /// error.message, that inner text is reported; otherwise the raw message is. Example:
        /// {"error":{"message":"Quota exceeded"}} is reported as Quota exceeded, and plain text
        /// fails to parse and is reported as it is.
        /// </summary>
        private async  Task ReportCloudErrorsAsync(IEnumerable<CloudError> errors, cloudRecoverySite site, IActionMessages messages)
        {
            foreach (var error in errors.Select(x=>x.Message).Where(x=>!string.IsNullOrEmpty(x)))
            {
                var msg = error;

                try
                {
                    msg = JObject.Parse(error)
                        .SelectToken("error.message")
                        ?.ToString();

                }
                catch
                {}
                await messages.ReportErrorAsync(site, Errors.GenericErrorMessage, msg ?? error);
            }
        }

        #region Azure Connectivity
        /// <summary>
        /// Uses the subscription already on the site when it carries credentials; otherwise fetches
        /// it with credentials expanded. The fetched subscription is not stored back on the site.
        /// </summary>
        private async Task<IAzure> GetConnectionAsync(cloudRecoverySite site)
        {
            var subscription = site.subscription;

            if (subscription?.credentials == null)
            {
                subscription = await _requestService.GetAsync<cloudSubscription>(
                        GraphPath.Build(site.objectPath, nameof(cloudRecoverySite.subscription)), options: new[] { new ExpandOption("credentials") },
                        flow: ExecutionFlow.SelfSynchronous);
            }

            return await _cloudClientFactory.CreateSubscriptionClientAsync(subscription);
        }

        #endregion
        /// <summary>
        /// Always refetches the subscription with credentials and attaches it, so
        /// GetConnectionAsync can use it without a second request.
        /// </summary>
        private async Task<cloudRecoverySite> GetSiteAsync(string siteId)
        {
            var site = await _requestService.GetAsync<cloudRecoverySite>(
                GraphPath.Build(
                    GraphPath.RecoverySites,
                    siteId), flow: ExecutionFlow.SelfSynchronous);

            site.subscription = await _requestService.GetAsync<cloudSubscription>(
                GraphPath.Build(site.objectPath, nameof(cloudRecoverySite.subscription)), options: new[] { new ExpandOption("credentials") }, flow: ExecutionFlow.SelfSynchronous);
            
            return site;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Null when there is no current execution context.
        /// </summary>
        private IActionMessages GetContextMessages() =>
            _executionContextService.Get()?.Messages;

        /// <inheritdoc />
        public cloudRecoverySite CreateEntity() =>
            new azureRecoverySite();
        /// <inheritdoc />
        public async Task<recoverySiteSettings> CreateRecoverySiteSettings(string jobId, string resourceGroupNameSuffix)
        {
          
            // The default vnet, VM size and region come from loaded settings; the other values are
            // fixed here or generated.
            var defaultSiteSettings = await _cloudSettingsLoader.GetDefaultSiteSetting();
            
            var siteSetting=new azureRecoverySiteSettings();
            siteSetting.jobId = jobId;
            siteSetting.name=Messages.Forest_DefaultSiteSettingsName;
            siteSetting.adminUserName        = "guardian";
            // A new password is generated on each call, so each settings object gets its own.
            siteSetting.adminPassword        = _passwordGenerator.GenerateDefault();
            siteSetting.siteAccessType       = recoverySiteAccess.publicIpAddresses;
            siteSetting.vnetAddresses        = defaultSiteSettings.defaultVNet;
            siteSetting.vmSize               = defaultSiteSettings.defaultVMSize;
            siteSetting.region               = defaultSiteSettings.defaultRegion;
            // Example: suffix abc gives the resource group RecoverySite-abc.
            siteSetting.resourceGroup        = "RecoverySite-"  +resourceGroupNameSuffix;

            return siteSetting;

        }

        /// <summary>
        /// A fixed address literal, not read from settings or from the deployment output.
        /// </summary>
        public string GetInternalDNS() => "168.63.129.16";

        #endregion
    }
}

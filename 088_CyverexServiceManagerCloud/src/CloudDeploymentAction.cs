/*
 * Deploys a cloud recovery site for a forest recovery plan as a job action. It either redeploys a
 * site named in the action config or builds a new site entity from the config. When it redeploys,
 * it refreshes the site's machine list from the plan before deploying. When it builds a new site,
 * it validates the entity, reserves a unique name and links the subscription before deploying.
 * After the provider deploys the site, a storage account is created for it and the recovery plan
 * is relinked and refreshed. The action result takes the highest severity of the messages reported
 * under the action, so errors that are caught and reported still show in the result.
 */
using Ensure = Ensure.That.Ensure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using severity = Cyverex.ServiceManager.Schema.Contracts.severity;

namespace Cyverex.ServiceManager.Cloud
{
    /// <summary>
    /// Holds its injected services in readonly fields set once in the constructor; every private
    /// method below shares them rather than receiving them as arguments.
    /// </summary>
    internal sealed class CloudDeploymentAction : JobActionBase<azureDeploymentActionConfig>
    {
        private readonly IRequestService _requestService;
        private readonly ICloudServiceLocator _cloudServiceLocator;
        private readonly IForestJobsService _forestJobService;
        private readonly IMessagesService _messagesHelper;
        private readonly IRecoverySiteService _recoverySiteService;
        private readonly ICloudSiteNameGenerator _nameGenerator;
        /// <summary>
        /// The threshold is 10 GiB, or 10,737,418,240, and is compared against dc.backupSize in
        /// GetVMConfigs. The L suffix makes the multiplication run in long, because the product
        /// would overflow int.
        /// </summary>
        private const long SmallDiskBackupThreshold = 10L * 1024 * 1024 * 1024;

        public CloudDeploymentAction(
            IRequestService requestService,
            ICloudServiceLocator cloudServiceLocator,
            ICloudSiteNameGenerator nameGenerator,
            IRecoverySiteService recoverySiteService,
            IForestJobsService forestJobService,
            IMessagesService messageService,
            log4net.ILog logger) : base(logger)
        {
            _requestService = requestService;
            _recoverySiteService = recoverySiteService;
            _cloudServiceLocator = cloudServiceLocator;
            _forestJobService = forestJobService;
            _messagesHelper = messageService;
            _nameGenerator = nameGenerator;
        }

        /// <summary>
        /// Redeployment is tried only when the config carries an existing site path. A path that
        /// resolves to no site falls through to creating a brand new site rather than failing.
        /// </summary>
        protected override async Task<actionResult> SafeExecuteAsync(azureDeploymentActionConfig actionCfg, IJobActionContext context)
        {
            cloudRecoverySite site = null;

            if (actionCfg.existingSite?.objectPath != null)
            {
                // If the site path was passed in the action config, then we are redeploying an existing site
                var siteToRedeploy = await _requestService.TryGetAsync<cloudRecoverySite>(actionCfg.existingSite.objectPath, null, new[]
                {
                    new ExpandOption("subscription")
                }, ExecutionFlow.Default, suppressAnyError: false);

                // The subscription is expanded so DeployAzureSiteAsync can choose the cloud
                // service by the subscription's object type.
                if (siteToRedeploy != null)
                    site = await RedeployExistingSiteAsync(actionCfg, siteToRedeploy, context);
            }

            if(site == null)
            {
                // This will create a new site from the recovery plan controller settings
                site = await DeployNewSiteAsync(actionCfg, context);
            }

            // Severity comes from all messages under this action. This includes errors that
            // UpdateRecoveryPlanAsync reports and swallows, so a deployment can return a site and
            // still carry an error result.
            var highestSeverity = await _messagesHelper.GetHighestSeverityByParentAsync(context.ActionId);

            var result = context.AllocateResult<azureDeploymentActionResult>(highestSeverity.ToExecutionResult());
            result.site = site?.ToSoftLink();
            
            return result;
        }

        /// <summary>
        /// With deployOnVerification set, a verification run performs the same real deployment as
        /// execution; otherwise it uses the base behaviour.
        /// </summary>
        protected override Task<actionResult> SafeVerifyAsync(azureDeploymentActionConfig config, IJobActionContext context)
        {
            if (config.deployOnVerification)
                return SafeExecuteAsync(config, context);

            return base.SafeVerifyAsync(config, context);
        }

        /// <summary>
        /// Execution gives true. Verification with deployOnVerification gives true. Verification
        /// without that flag gives false.
        /// </summary>
        protected override Task<bool> SafeCheckConditionsAsync(azureDeploymentActionConfig config, IJobActionContext context)
        {
            // Deploy the site azure resources only if job is executed, or the verification flag is set
            return Task.FromResult(!context.Verification || config.deployOnVerification);
        }

        /// <summary>
        /// Machines already on the site are kept by originalDcName, and only controllers without a
        /// machine get new ones at the site's existing vmSize. The update object carries just
        /// deployedMachines and objectType, so the other site fields are left as stored.
        /// </summary>
        private async Task<cloudRecoverySite> RedeployExistingSiteAsync(azureDeploymentActionConfig actionCfg, cloudRecoverySite site, IJobActionContext context)
        {
            // Check if recovery plan changed (and machines were placed/removed)
            var recoveryJob = await GetRecoveryPlanAsync(site, actionCfg);

            var update = new cloudRecoverySite
            {
                deployedMachines = GetVMConfigs(recoveryJob, site?.deployedMachines, site.vmSize),
                objectType = site.objectType
            };

            await _requestService.UpdateAsync(site.objectPath, update);

            // Copies the new list onto the loaded site so the deployment step sees the added
            // machines without fetching the site again.
            site.deployedMachines = update.deployedMachines;

            // Deploy the site (add any new machines)
            return await DeployAzureSiteAsync(actionCfg, site, recoveryJob, context, newSite: false);
        }

        /// <summary>
        /// CreateSiteEntityAsync runs outside the try. A bad prefix, a missing subscription or a
        /// concurrent deployment therefore throws without cleanup. Failures after the entity exists
        /// are handed to ProcessFailedSiteAsync with the configured failedSiteAction.
        /// </summary>
        private async Task<cloudRecoverySite> DeployNewSiteAsync(azureDeploymentActionConfig actionCfg, IJobActionContext context)
        {
            var recoveryJob = await GetRecoveryPlanAsync(null, actionCfg);

            var createdSite = await CreateSiteEntityAsync(actionCfg, recoveryJob);

            try
            {
                return await DeployAzureSiteAsync(actionCfg, createdSite, recoveryJob, context, newSite: true);
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to deploy site " + createdSite?.name, ex);

                // A cleanup failure is only logged, so the bare throw below rethrows the original
                // deployment exception with its stack trace.
                try
                {
                    if (createdSite != null)
                        await _recoverySiteService.ProcessFailedSiteAsync(createdSite, actionCfg.failedSiteAction, context.Messages, context.CancellationToken);
                }
                catch (Exception ex2)
                {
                    logger.Error($"Unable to handle failed site deployment " + createdSite?.name, ex2);
                }

                throw;
            }
        }

        /// <summary>
        /// The order matters: the provider deploys first, and the storage action uses the id it
        /// returns. The plan update comes last so it links the deployed site. When the subscription
        /// is absent, the service is picked by the site's own object type. With no plan, the
        /// storage name is null.
        /// </summary>
        private async Task<cloudRecoverySite> DeployAzureSiteAsync(azureDeploymentActionConfig actionCfg, cloudRecoverySite site, forestRecoveryJob plan, IJobActionContext context, 
            bool newSite)
        {
            // Choose cloud service from recovery site subscription
            var cloudService = _cloudServiceLocator.GetCloudDeploymentService(site.subscription?.objectType ?? site.objectType);

            var deployedSite = await cloudService.DeployRecoverySiteAsync(site, actionCfg.failedSiteAction, context.CancellationToken, context.Messages);

            // Create storage account for the site
            await _requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.RecoverySites, deployedSite.id, "cyverex.graph.createSiteStorage"), new Dictionary<string, object>
            {
                { "name", plan?.forestName ?? plan?.name }
            });

            // Update recovery plan with site name
            await UpdateRecoveryPlanAsync(context, deployedSite, actionCfg, newSite);

            return deployedSite;
        }

        /// <summary>
        /// Validation runs before anything is created on the backend: the vnet prefix, then the
        /// subscription lookup, then the deployment lock for non-standby sites.
        /// </summary>
        private async Task<cloudRecoverySite> CreateSiteEntityAsync(azureDeploymentActionConfig actionCfg, forestRecoveryJob recoveryJob)
        {
            var (network, prefix) = IpAddressHelper.SplitRange(actionCfg.vnetAddresses);

            if (prefix > 24) // MinValue = 0, MaxValue = 32
                throw new BadRequestException(Errors.AzureSite_VnetAddressesShort);

            var subscription = await _requestService.TryGetAsync<cloudSubscription>(actionCfg.subscription.objectPath, suppressAnyError: false);

            if (subscription == null)
                throw new NotFoundException(Errors.CloudSite_SubscriptionNotFound);

            // The comparison with true treats a null plan as not standby.
            var standby = recoveryJob?.IsObjectType("cyverex.graph.standbyForestRecoveryJob") == true; 

            var site = _cloudServiceLocator.GetCloudDeploymentService(subscription.objectType).CreateEntity();
            site.name = actionCfg.siteName;
            site.region = actionCfg.region;
            site.resourceGroup = actionCfg.resourceGroup;
            site.vmSize = actionCfg.vmSize;
            site.vnetAddresses = actionCfg.vnetAddresses;
            site.adminUserName = actionCfg.adminUserName;
            site.adminPassword = actionCfg.adminPassword;
            // Each access type sets at most one of these flags; any other access value leaves both
            // bastion and public IP off.
            site.deployBastion = actionCfg.siteAccessType == recoverySiteAccess.bastionHost;
            site.deployVmPublicIp = actionCfg.siteAccessType == recoverySiteAccess.publicIpAddresses;
            // No machines exist yet, so every controller with a recovery method gets a freshly
            // named VM.
            site.deployedMachines = GetVMConfigs(recoveryJob, Array.Empty<cloudVirtualMachine>(), actionCfg.vmSize);
            site.isStanbyForest = standby;
            site.recoveryStatus = cloudSiteRecoveryStatus.none;
            site.lastHealthCheckResult = executionResult.none;
            site.recoveryPlanId = recoveryJob?.id;

            // Standby sites are marked with the deploy category set to Disabled.
            if (standby)
            {
                site.SetCategory("deploy", "Disabled");
            }

            // Standby sites skip the lock check. Any other site throws if a site for the same plan
            // is already in progress.
            if (!site.isStanbyForest)
            {
                await EnsureSiteNotDeploying(site.recoveryPlanId);
            }

            // Create site on the backend which generates a unique site name.
            // Site generation has limitations for name and it may not create the same site name as specified above.
            site = await _nameGenerator.CreateUniqueSiteAsync(site, recoveryJob?.forestName ?? recoveryJob?.name);
            // The name generator returns the site object that is used from here on, so the
            // subscription is attached to that object and then persisted as a link.
            site.subscription = subscription;

            // Save the cloud site subscription assignment
            await _requestService.LinkAsync(GraphPath.Build(site.objectPath, "subscription"), subscription.objectPath);
            
            return site;
        }

        /// <summary>
        /// Single quotes in the id are doubled to stay inside the filter literal; for example, a'b
        /// becomes 'a''b'. A null id becomes an empty literal.
        /// </summary>
        private async Task EnsureSiteNotDeploying(string recoveryJobId)
        {
            // Check if plan is already locked and being deployed
            var lockCheck = await _requestService.SearchFirstAsync<cloudRecoverySite>(GraphPath.RecoverySites, new[] { "id" }, new[] { new FilterOption($"recoveryPlanId eq '{recoveryJobId?.Replace("'", "''")}' and deploymentStatus eq 'inProgress'") });

            if (lockCheck != null)
                throw new Exception(Errors.SiteDeployment_AlreadyStarted);
        }

        /// <summary>
        /// The plan is fetched again after deployment. Any failure is logged and reported as an
        /// error message instead of thrown, so the deployed site is still returned.
        /// </summary>
        private async Task UpdateRecoveryPlanAsync(IJobActionContext context, cloudRecoverySite recoverySite,
            azureDeploymentActionConfig actionCfg, bool newSite)
        {
            try
            {
                var recoveryPlan = await GetRecoveryPlanAsync(recoverySite, actionCfg);

                if (recoveryPlan != null)
                {
                    await context.Messages.ReportAsync(recoveryPlan, Messages.Forest_UpdatingPlan, recoveryPlan.objectName);

                    // A standby site always takes over the plan's recoverySite link. Otherwise the
                    // link is written only when the plan has none, so an existing site link is
                    // left in place.
                    if (recoverySite.isStanbyForest || recoveryPlan.recoverySite == null)
                    {
                        await _requestService.LinkAsync(GraphPath.Build(recoveryPlan.objectPath, "recoverySite"),
                            recoverySite.objectPath);
                    }

                    // Called on every successful plan lookup, whether the site is new or
                    // redeployed.
                    await _forestJobService.UpdateRecoverySiteAsync(recoveryPlan.id);

                    // Add default forwarders to enable outbound/multi-forest access for newly created sites
                    if (newSite && !recoverySite.isStanbyForest)
                    {
                        await _forestJobService.AddDefaultSiteForwarders(recoveryPlan.id, recoverySite.objectType);
                    }

                    await context.Messages.ReportAsync(recoveryPlan, Messages.Forest_PlanUpdated,
                        recoveryPlan.objectName);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to update recovery plan. Site: {recoverySite}", ex);
                await context.Messages.ReportErrorAsync(Errors.AzureSite_PlanSettingsFailedUpdating, ex);
            }
        }

        /// <summary>
        /// The plan path in the config wins; the site's recoveryPlan navigation is the fallback,
        /// and the result is null when neither resolves. Controllers and recoverySite are expanded
        /// because GetVMConfigs and UpdateRecoveryPlanAsync read them.
        /// </summary>
        private async Task<forestRecoveryJob> GetRecoveryPlanAsync(cloudRecoverySite site,
            azureDeploymentActionConfig actionCfg)
        {
            var expand = new[]
            {
                new ExpandOption("controllers", "recoverySite")
            };

            forestRecoveryJob recoveryJob = null;

            // Try to find the recovery job by id from the action config or from the site recovery plan
            if (actionCfg.recoveryPlan?.objectPath != null)
                recoveryJob = await _requestService.TryGetAsync<forestRecoveryJob>(
                    actionCfg.recoveryPlan.objectPath,
                    options: expand,
                    suppressAnyError: false);

            if (recoveryJob == null && site?.objectPath != null)
                recoveryJob = await _requestService.TryGetAsync<forestRecoveryJob>(
                    GraphPath.Build(site.objectPath, "recoveryPlan"),
                    options: expand,
                    suppressAnyError: false);

            return recoveryJob;
        }

        /// <summary>
        /// Existing machines are keyed by originalDcName, and ToDictionary throws if two share a
        /// name. Controllers with recovery method none are left out, so their machines drop out of
        /// the returned list. Matched machines are returned unchanged.
        /// </summary>
        private cloudVirtualMachine[] GetVMConfigs(forestRecoveryJob job, IEnumerable<cloudVirtualMachine> deployedMachines, string vmSize)
        {
            var deployedVMs = deployedMachines?.ToDictionary(
                x => x.originalDcName,
                x => x) ?? new Dictionary<string, cloudVirtualMachine>();

            // A missing plan, or a plan with no controllers, yields an empty machine list rather than failing.
            var restoreControllers = job?.controllers ?? Array.Empty<forestRecoveryDCSettings>();

            // Names are compared case-insensitively, and the set is seeded with existing VM names
            // so generated names avoid them.
            var existingNames = deployedVMs.Values
                .Select(x => x.name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var existingIPs = deployedVMs.Values
                .SelectMany(x => x.internalIpAddresses)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return restoreControllers
                .Where(a => a.recoveryMethod != controllerRecoveryMethod.none)
                .Select(dc =>
                {
                    // Controllers are matched to existing machines by DC name.
                    if (!deployedVMs.TryGetValue(dc.name, out var newVM))
                    {
                        var name = _nameGenerator.GenerateVMName(dc.name, existingNames);

                        // Only values that parse as IP addresses and are not already taken are
                        // kept. For example, a target host name of dc01.local is dropped, and an
                        // IP already used by an existing VM is dropped.
                        var ips = new[] { dc.originalIpAddress, dc.targetHostName }
                            .Where(x => !string.IsNullOrEmpty(x) && IPAddress.TryParse(x, out _) && !existingIPs.Contains(x))
                            .ToArray();

                        // The backup OS version is preferred over the original OS version. The
                        // large-disk flag is set when the backup size exceeds the threshold.
                        newVM = new cloudVirtualMachine
                        {
                            name = name,
                            operatingSystem = dc.backupOsVersion ?? dc.originalOsVersion,
                            forceLargeDisk = dc.backupSize > SmallDiskBackupThreshold, // force a larger disk when the backup is bigger than SmallDiskBackupThreshold
                            size = vmSize,
                            originalDcName = dc.name,
                            internalIpAddresses = ips,
                        };

                        // Recording the new name and IPs keeps later controllers in the same pass
                        // from reusing them.
                        existingNames.Add(name);
                        existingIPs.UnionWith(ips);
                    }

                    return newVM;
                })
                .ToArray();
        }
    }
}

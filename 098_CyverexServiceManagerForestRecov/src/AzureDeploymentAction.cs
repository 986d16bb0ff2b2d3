/*
 * Deploys an Azure recovery site for a forest recovery plan as a job action, either by redeploying
 * a site that the config points to or by creating a new site entity first. SafeExecuteAsync picks
 * the path, and both paths end in DeployAzureSiteAsync, which runs three steps in order: the
 * deployment service, backup storage creation, and linking the plan back to the site. The virtual
 * machine list for the site comes from GetVMConfigs, which merges machines already on the site
 * with one new machine per plan controller. The action's result severity is read from the messages
 * reported under the action id, not from whether an exception occurred.
 */
using Cyverex.ServiceManager.Cloud.Azure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public sealed class AzureDeploymentAction : JobActionBase<azureDeploymentActionConfig>
    {
        private readonly IRequestService _requestService;
        private readonly IAzureDeploymentService _deploymentService;
        private readonly IForestJobsService _forestJobService;
        private readonly IBackupStorageService _backupStorageService;
        private readonly IMessagesService _messagesHelper;
        private readonly IRecoverySiteService _recoverySiteService;
        private readonly IAzureSiteNameGenerator _azureSiteNameGenerator;

        /// <summary>
        /// 10 × 1024³ = 10,737,418,240 bytes; the long literals keep the product from overflowing
        /// int. GetVMConfigs compares a controller's backup size against this value.
        /// </summary>
        private const long SmallDiskBackupThreshold = 10L * 1024L * 1024L * 1024L; // 10GB
        public AzureDeploymentAction(
            IRequestService requestService,
            IAzureDeploymentService deploymentService,
            IAzureSiteNameGenerator azureSiteNameGenerator,
            IRecoverySiteService recoverySiteService,
            IForestJobsService forestJobService,
            IBackupStorageService backupStorageService,
            IMessagesService messageService,
            ILog logger) : base(logger)
        {
            this._requestService = requestService;
            this._recoverySiteService = recoverySiteService;
            this._deploymentService = deploymentService;
            this._forestJobService = forestJobService;
            this._backupStorageService = backupStorageService;
            this._messagesHelper = messageService;
            this._azureSiteNameGenerator = azureSiteNameGenerator;
        }

        /// <summary>
        /// If existingSite has a path but TryGetAsync finds nothing there, the code falls through
        /// to creating a brand new site. The subscription is expanded on the fetched site.
        /// </summary>
        protected override async Task<actionResult> SafeExecuteAsync(azureDeploymentActionConfig actionCfg, IJobActionContext context)
        {
            azureRecoverySite recoverySite = null;
            if (actionCfg.existingSite?.objectPath != null)
            {
                recoverySite = await _requestService.TryGetAsync<azureRecoverySite>(
                    actionCfg.existingSite?.objectPath, null, new[] { new Provider.Contracts.Query.ExpandOption("subscription") }, ExecutionFlow.Direct);
            }

            if (recoverySite != null)
            {
                recoverySite = await RedeployExistingSiteAsync(actionCfg, recoverySite, context);
            }
            else
            {
                recoverySite = await DeployNewSiteAsync(actionCfg, context);
            }

            // Warnings and errors reported to context.Messages during deployment raise this
            // severity. A caught plan-update failure can therefore still mark the result without
            // failing the action.
            var severity = await _messagesHelper.GetHighestSeverityByParentAsync(context.ActionId);

            var result = context.AllocateResult<azureDeploymentActionResult>(severity.ToExecutionResult());
            result.site = recoverySite?.ToSoftLink()!;
            return result;
        }

        /// <summary>
        /// A full deployment during verification only happens when deployOnVerification is set.
        /// SafeCheckConditionsAsync applies the same flag.
        /// </summary>
        protected override Task<actionResult> SafeVerifyAsync(azureDeploymentActionConfig config, IJobActionContext context)
        {
            if (config.deployOnVerification)
                return SafeExecuteAsync(config, context);
            else
                return base.SafeVerifyAsync(config, context);
        }

        /// <summary>
        /// Outside verification this always returns true. During verification it returns
        /// deployOnVerification.
        /// </summary>
        protected override Task<bool> SafeCheckConditionsAsync(azureDeploymentActionConfig config, IJobActionContext context)
        {
            // If doing verification, we only want to execute this action if explicitly configured to do so.
            return Task.FromResult(!context.Verification || config.deployOnVerification);            
        }

        #region Redeployment

        /// <summary>
        /// The plan is found through the config first and through the site's recoveryPlan link
        /// second. New machines use the site's stored vmSize rather than the config's.
        /// </summary>
        private async Task<azureRecoverySite> RedeployExistingSiteAsync(azureDeploymentActionConfig actionCfg, azureRecoverySite site, IJobActionContext context)
        {
            var recoveryJob = await GetRecoveryPlanAsync(site, actionCfg);
            // This is a partial object carrying only deployedMachines, so the update touches just
            // that property. Machines for DCs no longer in the plan are left out of the new list.
            var update = new azureRecoverySite()
            {
                deployedMachines = GetVMConfigs(recoveryJob, site?.deployedMachines, site.vmSize),
            };

            await _requestService.UpdateAsync(site!.objectPath!, update, true, ExecutionFlow.Direct);
            // The in-memory site is given the same list, so the deployment below sees what was
            // persisted.
            site.deployedMachines = update.deployedMachines;

            return await DeployAzureSiteAsync(actionCfg, site, recoveryJob!, context);
        }
        #endregion Redeployment

        #region Deployment

        /// <summary>
        /// The site entity exists before deployment starts, so a failed deployment leaves an entity
        /// that ProcessFailedSiteAsync can act on according to failedSiteAction.
        /// </summary>
        private async Task<azureRecoverySite> DeployNewSiteAsync(azureDeploymentActionConfig actionCfg, IJobActionContext context)
        {
            var recoveryJob = await GetRecoveryPlanAsync(null, actionCfg);
            var createdSite = await CreateSiteEntityAsync(actionCfg, recoveryJob);

            try
            {
                return await DeployAzureSiteAsync(actionCfg, createdSite, recoveryJob, context);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to deploy site " + createdSite?.name, ex);

                try
                {
                    if (createdSite != null)
                        await _recoverySiteService.ProcessFailedSiteAsync(createdSite, actionCfg.failedSiteAction, context.Messages, context.CancellationToken);
                }
                catch (Exception ex2)
                {
                    logger.Error("Unable to handle failed site deployment " + createdSite?.name, ex2);
                }

                throw;
            }
        }

        private async Task<azureRecoverySite> DeployAzureSiteAsync(azureDeploymentActionConfig actionCfg, azureRecoverySite site, forestRecoveryJob plan, IJobActionContext context)
        {
            // Storage is created for the site the deployment service returns, named after the
            // plan's forestName, falling back to the plan name.
            var deployedSite = await _deploymentService.DeployAzureSiteAsync(site, actionCfg.failedSiteAction, context.CancellationToken, context.Messages);
            await _backupStorageService.CreateAzureSiteStorageAsync(deployedSite, plan?.forestName ?? plan?.name, context.Messages);

            // UpdateRecoveryPlanAsync catches its own exceptions, so a link failure is reported as
            // a message rather than thrown.
            await UpdateRecoveryPlanAsync(context, deployedSite, actionCfg);

            return deployedSite;
        }

        private async Task<azureRecoverySite> CreateSiteEntityAsync(azureDeploymentActionConfig actionCfg, forestRecoveryJob recoveryJob)
        {
            // The configured vnet range is rejected when the second value from SplitRange is above
            // 24. For example, 25 fails and 24 passes.
            if (IpAddressHelper.SplitRange(actionCfg.vnetAddresses).Item2 > 24)
            {
                throw new BadRequestException(Errors.AzureSite_VnetAddressesShort);
            }

            var subscription = await _requestService.TryGetAsync<azureSubscription>(actionCfg.subscription.objectPath, null, null, ExecutionFlow.BestEffort);
            if (subscription == null)
            {
                throw new NotFoundException(Errors.AzureSite_SubscriptionNotFound);
            }

            // A plan of the standby forest job type marks the site as a standby forest. Such a
            // site gets the "deploy" category set to "Disabled".
            bool isStanbyForest = recoveryJob?.IsObjectType("cyverex.graph.standbyForestRecoveryJob") ?? false;

            var site = new azureRecoverySite()
            {
                name = actionCfg.siteName,
                region = actionCfg.region,
                resourceGroup = actionCfg.resourceGroup,
                vmSize = actionCfg.vmSize,
                vnetAddresses = actionCfg.vnetAddresses,
                adminUserName = actionCfg.adminUserName,
                adminPassword = actionCfg.adminPassword,
                deployBastion = actionCfg.siteAccessType == azureRecoverySiteAccess.Bastion,
                deployVmPublicIp = actionCfg.siteAccessType == azureRecoverySiteAccess.PublicIp,
                deployedMachines = GetVMConfigs(recoveryJob, Array.Empty<azureVirtualMachine>(), actionCfg.vmSize),
                recoveryPlanId = recoveryJob?.id,
                isStanbyForest = isStanbyForest,
                recoveryStatus = azureSiteRecoveryStatus.Pending,
                lastHealthCheckResult = executionResult.none
            };

            if (isStanbyForest)
            {
                // Default setting 
                site.SetCategory("deploy", "Disabled");
            }

            // The generator returns the site that is used from here on. Its objectPath is required
            // for the subscription link below.
            site = await _azureSiteNameGenerator.CreateUniqueSiteAsync(site, recoveryJob?.forestName ?? recoveryJob?.name!);
            
            await _requestService.LinkAsync(GraphPath.Build(site.objectPath!, "subscription"), subscription.objectPath, ExecutionFlow.Direct);

            return site;
        }


        /// <summary>
        /// The plan is looked up again with the deployed site as fallback. The "updating" and
        /// "updated" messages bracket the link and the service call, so only the first appears if
        /// either step throws.
        /// </summary>
        private async Task UpdateRecoveryPlanAsync(IJobActionContext context, azureRecoverySite recoverySite, azureDeploymentActionConfig actionCfg)
        {
            try
            {
                var recoveryPlan = await GetRecoveryPlanAsync(recoverySite, actionCfg);
                if (recoveryPlan != null)
                {
                    await context.Messages.ReportAsync(recoveryPlan, Messages.Forest_UpdatingPlan, recoveryPlan.objectName);

                    await _requestService.LinkAsync(GraphPath.Build(recoveryPlan.objectPath, "recoverySite"), recoverySite.objectPath, ExecutionFlow.Direct);
                    await _forestJobService.UpdateRecoverySiteAsync(recoveryPlan.id);

                    await context.Messages.ReportAsync(recoveryPlan, Messages.Forest_PlanUpdated, recoveryPlan.objectName);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to update recovery plan. Site: {recoverySite}", ex);
                await context.Messages.ReportErrorAsync(Errors.AzureSite_PlanSettingsFailedUpdating, ex);
            }
        }

        /// <summary>
        /// Both lookups are best effort and expand controllers so GetVMConfigs can read them. The
        /// result is null when neither the config nor the site leads to a plan.
        /// </summary>
        private async Task<forestRecoveryJob?> GetRecoveryPlanAsync(azureRecoverySite site, azureDeploymentActionConfig actionCfg)
        {
            var opts = new[] { new Provider.Contracts.Query.ExpandOption(nameof(forestRecoveryJob.controllers)) };
            forestRecoveryJob? plan = null;
            if (actionCfg.recoveryPlan?.objectPath != null)
            {
                plan = await _requestService.TryGetAsync<forestRecoveryJob>(actionCfg.recoveryPlan.objectPath, null, opts, ExecutionFlow.BestEffort);
            }

            if (plan == null)
            {
                if (site?.objectPath != null)
                {
                    plan = await _requestService.TryGetAsync<forestRecoveryJob>(GraphPath.Build(site.objectPath, nameof(azureRecoverySite.recoveryPlan)), null, opts, ExecutionFlow.BestEffort);
                }
            }

            return plan;
        }

        private azureVirtualMachine[] GetVMConfigs(forestRecoveryJob? job, IEnumerable<azureVirtualMachine> deployedMachines, string vmSize)
        {
            // Existing machines are keyed by originalDcName. ToDictionary throws if two machines
            // share that name.
            var deployedVMs = (deployedMachines ?? Array.Empty<azureVirtualMachine>()).ToDictionary(x => x.originalDcName!, x => x);
            var dcControllers = job?.controllers ?? Array.Empty<forestRecoveryDCSettings>();
            
            // Both sets are case-insensitive and start from the existing machines. They grow as
            // new machines are made, so later controllers in the same call avoid names and IPs
            // taken by earlier ones.
            var existingNames = new HashSet<string>(deployedVMs.Values.Select(x => x.name), StringComparer.OrdinalIgnoreCase);
            var existingIPs = new HashSet<string>(deployedVMs.Values.SelectMany(x => x.internalIpAddresses!), StringComparer.OrdinalIgnoreCase);

            // Output order follows the plan's controller order. Controllers marked
            // SkipDueToUnknownError get no machine.
            return dcControllers
                .Where(a => a.recoveryMethod != controllerRecoveryMethod.SkipDueToUnknownError)
                .Select(dc =>
                {
                    // A controller matching an existing machine by DC name reuses that machine
                    // unchanged, including its size and IPs.
                    if (!deployedVMs.TryGetValue(dc.name!, out var vmsettings))
                    {
                        var vmname = _azureSiteNameGenerator.GenerateVMName(dc.name!, existingNames);

                        var ips = (new[] { dc.originalIpAddress, dc.targetHostName }).Where(x => !string.IsNullOrEmpty(x) && IPAddress.TryParse(x, out _) && !existingIPs.Contains(x)).ToArray();

                        vmsettings = new azureVirtualMachine()
                        {
                            name = vmname,
                            operatingSystem = dc.backupOsVersion ?? dc.originalOsVersion,
                            forceLargeDisk = (dc.backupSize ?? 0) > SmallDiskBackupThreshold,
                            size = vmSize,
                            originalDcName = dc.name,
                            internalIpAddresses = ips
                        };
                        // ToArray enumerates the Select in order, so these additions are visible
                        // to the next controller processed.
                        existingNames.Add(vmname);
                        existingIPs.UnionWith(ips);
                    }

                    return vmsettings;
                })
                .ToArray();
        }

        #endregion Deployment
    }
}

/*
 * Finishes a standby forest recovery job. ExecuteAsync loads the plan's recovery site. If both
 * deployment and recovery completed, it records the source backup of each deployed machine and
 * then applies site retention; otherwise it hands the site to failed-site processing. Either way
 * it stores a verification outcome for the plan. VerifyAsync deletes the plan's site, if any, and
 * consolidates the results of the job's completed actions.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public sealed class StandbyForestRecoveryCompletionAction(
    ILog logger,
    IRecoverySiteService standbySites,
    IRecoveryWorkflowFactory recoveryWorkflowFactory,
    IForestJobsService forestJobsService,
    IRequestService requestService) : IJobAction
{
    private readonly ILog logger = logger;
    private readonly IRecoverySiteService standbySites = standbySites;
    private readonly IRequestService requestService = requestService;
    private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory = recoveryWorkflowFactory;
    private readonly IForestJobsService forestJobsService = forestJobsService;

    /// <inheritdoc/>
    public async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        // Fails fast when the action has no config of this type; the config value itself is not
        // used afterwards.
        Ensure.Any.IsNotNull(context.GetConfig<standbyForestRecoveryCompletionActionConfig>());

        logger.Info($"Starting standby site forest recovery completion action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        try
        {
            var plan = context.JobContext.Rule.ToDerivedType<standbyForestRecoveryJob>();

            // The site is read from the plan's recoverySite path and may be null, which skips all
            // site handling below but still yields a failure verification.
            var site = await requestService.TryGetAsync<cloudRecoverySite>(GraphPath.Build(plan.objectPath, nameof(standbyForestRecoveryJob.recoverySite)));

            // Stays empty unless the completed branch runs, so the consolidated result then covers
            // no entries.
            var results = new HashSet<executionResult>();

            if (site != null)
            {
                if (site.deploymentStatus == cloudSiteDeploymentStatus.completed && site.recoveryStatus == cloudSiteRecoveryStatus.completed)
                {
                    results.Add(await UpdateDeployedMachinesAsync(context, site));

                    // Retention runs only after the machine update has been written, keeping at
                    // most the plan's maxSiteCount sites.
                    await standbySites.RetainSitesAsync(plan.id, plan.maxSiteCount, context.Messages);
                }
                else
                {
                    await standbySites.ProcessFailedSiteAsync(site, plan.failedSiteAction, context.Messages, context.CancellationToken);
                }
            }

            var verificationResult = executionResult.success;

            // Only a missing site or an explicit failed status counts as failure; a site whose
            // status is neither completed nor failed still went to failed-site processing above
            // but is recorded as success here.
            if (site == null || site.deploymentStatus == cloudSiteDeploymentStatus.failed || site.recoveryStatus == cloudSiteRecoveryStatus.failed)
            {
                verificationResult = executionResult.failure;
            }

            await forestJobsService.UpdateVerificationAsync(plan.id, verificationResult);

            return context.AllocateResult<commonActionResult>(results.ConsolidateResults());
        }
        catch (Exception err)
        {
            logger.Error($"Forest recovery failed. Plan: {context.JobContext.Name}", err);
            // Rethrows after logging so the job framework still sees the original exception.
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<actionResult> VerifyAsync(IJobActionContext context)
    {
        Ensure.Any.IsNotNull(context.GetConfig<standbyForestRecoveryCompletionActionConfig>());

        logger.Info($"Starting standby forest plan verification. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        try
        {
            var plan = context.JobContext.Rule.ToDerivedType<standbyForestRecoveryJob>();

            // Requests only name and objectPath, which is what the delete call is given.
            var site = await requestService.TryGetAsync<cloudRecoverySite>(GraphPath.Build(plan.objectPath, nameof(standbyForestRecoveryJob.recoverySite)), new[] { nameof(cloudRecoverySite.name), nameof(cloudRecoverySite.objectPath) });

            if (site != null)
            {
                await standbySites.TryDeleteSiteAsync(site, context.Messages);
            }

            // The returned result comes from earlier completed actions, not from whether the
            // delete succeeded.
            var consolidatedResult = context.JobContext.CompletedActions.Select(a => a.ExecutionResult).ConsolidateResults();

            return context.AllocateResult<commonActionResult>(consolidatedResult);
        }
        catch (Exception err)
        {
            logger.Error($"Standby forest plan verification failed. Plan: {context.JobContext.Name}", err);
            throw;
        }
    }

    private async Task<executionResult> UpdateDeployedMachinesAsync(IJobActionContext context, cloudRecoverySite site)
    {
        // No machines to update counts as skipped rather than success.
        if (site.deployedMachines is null || !site.deployedMachines.Any())
        {
            return executionResult.skipped;
        }

        logger.Debug($"Updating deployed Machines for site {site.name}");

        var workflowItems = await recoveryWorkflowFactory.GetWorkflowItemsAsync(context.JobContext.JobInstanceId);

        // Each completed workflow item is matched by name to the first deployed machine whose
        // originalDcName equals it. For example, an item named DC01 with backup B7 sets
        // sourceBackupId to B7 on the machine originally named DC01; items without a backup leave
        // the machine unchanged.
        foreach (var flowItemState in workflowItems.Where(a => a.IsCompleted))
        {
            var vm = site.deployedMachines.FirstOrDefault(a => a.originalDcName == flowItemState.Item.Settings.name);

            if (vm is not null)
            {
                if (flowItemState.Item.Backup?.backupId is not null)
                {
                    vm.sourceBackupId = flowItemState.Item.Backup?.backupId;
                    logger.Debug($"VM {vm.name} was restored from backup {flowItemState.Item.Backup?.backupId}");
                }
            }
        }

        // Sends a partial object carrying only the machine list and objectType, so other site
        // fields are not part of this update.
        var updatedSite = new cloudRecoverySite
        {
            deployedMachines = site.deployedMachines.ToArray(),
            objectType = site.objectType
        };

        await requestService.UpdateNoResponseAsync(site.objectPath, updatedSite, true);

        return executionResult.success;
    }
}

/*
 * Prepares a standby forest recovery plan when run as a job action. ExecuteAsync first runs a
 * consistency check through a recovery workflow. It then goes through ExecuteActionAsync, as
 * VerifyAsync does, which updates the recovery site, checks the plan's backups and merges both
 * results. The backup step fails when any domain controller has no selected backup within the
 * plan's validity window. It reports the last deployed site as up to date when that site's
 * machines were built from exactly the currently selected backups.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Cloud;
using EnsureThat;
using log4net;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class PrepareStanbyForestAction : IJobAction
    {
        private readonly ILog logger;
        private readonly ICloudDeploymentService _cloudDeploymentService;
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;
        private readonly IRequestService requestService;
        private readonly IForestJobsService forestJobsService;
        private readonly IPropertyValidator propertyValidator;
        private readonly IRecoverySiteService standbySites;

        public PrepareStanbyForestAction(ILog logger, ICloudDeploymentService cloudDeploymentService, IRecoveryWorkflowFactory recoveryWorkflowFactory, IRequestService requestService, IForestJobsService forestJobsService, IRecoverySiteService standbySites, IPropertyValidator propertyValidator)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.propertyValidator = propertyValidator;
            this.forestJobsService = forestJobsService;
            this.standbySites = standbySites;
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
            _cloudDeploymentService = cloudDeploymentService;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            EnsureArg.IsNotNull(context.GetConfig<prepareStandbyForestActionConfig>());

            // The consistency check runs only on execution, not on verification, and any exception
            // from it propagates before the start message is logged.
            await CheckConsistencyAsync(context);

            logger.Info($"Starting standby forest plan action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            return await ExecuteActionAsync(context);
        }

        public async Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            EnsureArg.IsNotNull(context.GetConfig<prepareStandbyForestActionConfig>());

            logger.Info($"Starting standby forest plan verification. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            return await ExecuteActionAsync(context);
        }

        private async Task<actionResult> ExecuteActionAsync(IJobActionContext context)
        {
            try
            {
                var plan = context.JobContext.Rule.ToDerivedType<standbyForestRecoveryJob>();
                var siteResult = await _cloudDeploymentService.UpdateRecoverySiteActionAsync(context, plan);
                var planResult = await ProcessPlanBackupsAsync(context, plan);

                // The job's verification state is reset to none unless the backup step reports
                // that rule execution was aborted.
                if (!planResult.ruleExecutionAborted)
                {
                    await forestJobsService.UpdateVerificationAsync(context.JobContext.JobId, executionResult.none);
                }

                // The site and plan results are merged into one result; a backup-step failure
                // arrives here as a failure result rather than as an exception.
                return ActionResultExtension.ConsolidateResults<commonActionResult>(context, siteResult, planResult);
            }
            catch (Exception e)
            {
                await context.ReportModeMessageAsync(severity.error, context.JobContext.Rule, e.Message);

                logger.Error($"Forest recovery preparation failed. Plan: {context.JobContext.Name}", e);

                // Failures outside the backup step, such as from the site update, are reported on
                // the rule, logged and rethrown to the caller.
                throw;
            }
        }

        private async Task CheckConsistencyAsync(IJobActionContext context)
        {
            var workflow = await recoveryWorkflowFactory.CreateAsync(context, context.JobContext.JobInstanceId);
            try
            {
                await workflow.CheckConsistencyAsync();
            }
            finally
            {
                // Completing the workflow in finally releases it by its id even when the
                // consistency check throws.
                await recoveryWorkflowFactory.CompleteAsync(workflow.Id);
            }
        }

        private async Task<actionResult> ProcessPlanBackupsAsync(IJobActionContext context, standbyForestRecoveryJob plan)
        {
            {
                try
                {
                    // The cutoff is the current UTC time minus backupValidity days; with a
                    // validity of 7 it is seven days before now.
                    var backups = await forestJobsService.UpdateStandbyPlanBackupsAsync(plan.id, DateTime.UtcNow.AddDays(-plan.backupValidity));
                    // A null Selected marks a domain controller for which no backup was chosen;
                    // this query is enumerated again by each use below.
                    var invalidBackups = backups.Where(a => a.Selected == null);

                    if (invalidBackups.Any())
                    {
                        foreach (var backup in invalidBackups)
                        {
                            await context.ReportModeMessageAsync(severity.error, backup.Settings, Errors.Forest_DCAutoSelectionBackupMissing, plan.backupValidity, backup.Settings.name, backup.Settings.domainName);
                        }
                        var names = String.Join(", ", invalidBackups.Select(a => a.Settings.domainName).Distinct());
                        logger.Warn($"No backups for {names} were selected");

                        // Thrown inside the try, so the catch below turns it into a failure result
                        // carrying this error instead of letting it leave the method.
                        throw new NotFoundException(String.Format(Errors.Forest_DomainAutoSelectionBackupMissing, plan.backupValidity, names));
                    }

                    var lastSite = await standbySites.GetLastSiteAsync(plan.id);
                    // The comparison only happens when a previous site exists and has deployed
                    // machines; otherwise the default result is returned.
                    if (lastSite?.deployedMachines?.Any() == true)
                    {
                        // Each key joins the backup id and the DC name, and the keys are sorted so
                        // that order does not matter. Selected is non-null here because missing
                        // selections already threw. Example: backups (b2, DC1) and (b1, DC2) give
                        // ["b1DC2", "b2DC1"].
                        var backupIds = backups.Select(a => a.Selected.backupId + a.Settings.name).OrderBy(a => a).ToArray();
                        // Machines without a source backup id are left out, so they never count
                        // toward the match.
                        var lastSiteIds = lastSite.deployedMachines.Where(a => a.sourceBackupId != null).Select(a => a.sourceBackupId + a.originalDcName).OrderBy(a => a).ToArray();

                        if (lastSiteIds.Length == backupIds.Length && lastSiteIds.SequenceEqual(backupIds))
                        {
                            await context.ReportModeMessageAsync(severity.informational, context.JobContext.Rule, Messages.Forest_LastSiteUpToDate, lastSite.name);

                            // Outside verification the step returns a success result with
                            // additional flags set; in verification it falls through to the
                            // default result.
                            if (!context.Verification)
                            {
                                return context.AllocateResult<commonActionResult>(executionResult.success, false, true);
                            }
                        }
                    }

                    return context.AllocateResult<commonActionResult>();
                }
                catch (Exception e)
                {
                    await context.ReportModeMessageAsync(severity.error, context.JobContext.Rule, e.Message);

                    logger.Error($"Standby forest backup preparation failed. Plan: {context.JobContext.Name}", e);

                    // The exception is converted into an execution error so that the failure is
                    // carried in the returned result.
                    return context.AllocateResult<commonActionResult>(executionResult.failure, errors: new[] { e.ToExecutionError() });
                }
            }
        }

    }
}

/*
 * Runs the recovery of a standby forest as a job action by handing the work to a recovery workflow
 * created for the current job instance. VerifyAsync asks the workflow to verify the plan and adds
 * a verification report when its settings check fails or warns. ExecuteAsync asks the workflow to
 * recover. Both return a result built from the workflow's execution status and errors, and both
 * log and rethrow any exception.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using EnsureThat;
using log4net;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class StandbyForestRecoveryAction : IJobAction
    {
        private readonly ILog logger;
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        public StandbyForestRecoveryAction(ILog logger, IRecoveryWorkflowFactory recoveryWorkflowFactory)
        {
            this.logger = logger;
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        public async Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            EnsureArg.IsNotNull(context.GetConfig<standbyForestRecoveryActionConfig>());

            logger.Info($"Starting the forest recovery plan verification. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            try
            {
                var workflow = await recoveryWorkflowFactory.CreateAsync(context, context.JobContext.JobInstanceId);
                var verificationResult = await workflow.VerifyAsync();

                // Only failure and warning produce a report; its severity is derived from that
                // same settings outcome with ToSeverity.
                if (verificationResult.SettingsVerification == executionResult.failure || verificationResult.SettingsVerification == executionResult.warning)
                {
                    await context.ReportVerificationtAsync(Messages.Forest_SettingsVerificationFailed, verificationResult.SettingsVerification.ToSeverity(), context.JobContext.Rule);
                }

                // The returned status comes from the workflow's execution outcome and errors,
                // separate from the settings outcome reported above.
                return context.AllocateResult<commonActionResult>(verificationResult.Execution, errors: verificationResult.Errors);
            }
            catch (Exception exception)
            {
                // Verification failures are also recorded as an error-severity verification
                // message on the rule before being rethrown.
                await context.ReportVerificationtAsync(exception.Message, severity.error, context.JobContext.Rule);

                logger.Error($"Forest recovery plan verification failed. Plan: {context.JobContext.Name}", exception);

                throw;
            }
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            EnsureArg.IsNotNull(context.GetConfig<standbyForestRecoveryActionConfig>());

            logger.Info($"Starting the forest recovery plan action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            try
            {
                var workflow = await recoveryWorkflowFactory.CreateAsync(context, context.JobContext.JobInstanceId);
                var result = await workflow.RecoverAsync();

                // The workflow's execution outcome and errors are copied into the action result.
                return context.AllocateResult<commonActionResult>(result.Execution, errors: result.Errors);
            }
            catch (Exception exception)
            {
                // Unlike verification, a recovery exception is only logged and rethrown, without
                // adding a report.
                logger.Error($"Forest recovery failed. Plan: {context.JobContext.Name}", exception);

                throw;
            }
        }
    }
}

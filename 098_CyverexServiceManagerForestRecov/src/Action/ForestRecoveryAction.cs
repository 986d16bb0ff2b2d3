/*
 * Runs a forest recovery plan as a job action, either as a verification or as a real recovery.
 * Both paths first require the action config to be present. They then reset the plan's stored
 * verification result through the jobs service and build a recovery workflow from the factory for
 * the current job instance. Finally they call the workflow's verify or recover step. Verification
 * also reports settings problems and stores a consolidated result. Failures in either path are
 * logged and rethrown.
 */
using System;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class ForestRecoveryAction : IJobAction
    {
        readonly ILog logger;
        readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;
        readonly IForestJobsService forestJobsService;


        public ForestRecoveryAction(ILog logger, IRecoveryWorkflowFactory recoveryWorkflowFactory, IForestJobsService forestJobsService)
        {
            this.logger = logger;
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
            this.forestJobsService = forestJobsService;
        }

        public async Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            // The config is only checked for presence here; its values are not read by this
            // method.
            EnsureThat.EnsureArg.IsNotNull(context.GetConfig<forestRecoveryActionConfig>());
            logger.Info("Starting the forest recovery plan verification. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            try
            {
                // Resets the stored verification result to none before the run. Only this first
                // update passes the job instance id; the later updates in this method omit it.
                await forestJobsService.UpdateVerificationAsync(context.JobContext.JobId, executionResult.none, context.JobContext.JobInstanceId);
                var workflow = await recoveryWorkflowFactory.CreateAsync(context, context.JobContext.JobInstanceId);
                var verifyResult = await workflow.VerifyAsync();
                var verifyResultType = verifyResult.SettingsVerification;
                // Only failure and warning from the settings check produce a message, with its
                // severity mapped from the result. The settings result does not feed into the
                // returned result.
                if (verifyResultType == executionResult.failure || verifyResultType == executionResult.warning)
                {
                    await context.ReportVerificationtAsync(Resources.Messages.Forest_SettingsVerificationFailed, verifyResultType.ToSeverity(), context.JobContext.Rule);
                }

                // The stored and returned result merges the workflow's execution and plan
                // verification results. Errors collected by the workflow are passed back
                // unchanged.
                var resultType = ExecutionResultExtension.ConsolidateResults(verifyResult.Execution, verifyResult.PlanVerification);
                await forestJobsService.UpdateVerificationAsync(context.JobContext.JobId, resultType);
                return context.AllocateResult<commonActionResult>(
                    executionResult: resultType,
                    errors: verifyResult.Errors);
            }
            catch(Exception ex) 
            {
                // The error is reported and failure is stored before rethrowing, so the plan shows
                // a failed verification even though the caller receives the exception.
                await context.ReportVerificationtAsync(ex.Message, severity.error, context.JobContext.Rule);
                await forestJobsService.UpdateVerificationAsync(context.JobContext.JobId, executionResult.failure);
                logger.Error("Forest recovery plan verification failed. Plan: " + context.JobContext.Name, ex);
                throw;
            }
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            EnsureThat.EnsureArg.IsNotNull(context.GetConfig<forestRecoveryActionConfig>());
            logger.Info("Starting the forest recovery plan action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            try
            {
                // Unlike verification, execution only resets the stored verification result and
                // never writes a final one; on exception it logs and rethrows without reporting a
                // message.
                await forestJobsService.UpdateVerificationAsync(context.JobContext.JobId, executionResult.none);
                var workflow = await recoveryWorkflowFactory.CreateAsync(context, context.JobContext.JobInstanceId);
                var actionResult = await workflow.RecoverAsync();
                return context.AllocateResult<commonActionResult>(
                    executionResult: actionResult.Execution,
                    errors: actionResult.Errors);
            }
            catch (Exception ex)
            {
                logger.Error("Forest recovery failed. Plan: " + context.JobContext.Name, ex);
                throw;
            }
        }
    }
}

/*
 * Runs a child system job for a forest recovery target and waits for it to finish. RecoverAsync,
 * BackupAsync and VerifyAsync differ only in the operation text and the verification flag, and
 * each passes through ExecuteSystemJobAsync. That method takes a named lock per target, starts the
 * job through the customRun graph action, and polls its execution history record until the record
 * is idle. It then copies the result and errors onto the target. Errors are reworded to name the
 * operation and reported through the context messages. If cancellation is requested while polling,
 * CancelJobAsync asks the instance to stop and waits until it stops running or a timeout passes.
 */
using System;
using System.Linq;
using log4net;
using System.Threading.Tasks;
using System.Collections.Generic;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.ForestRecovery.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public sealed class SystemJobExecutor : ISystemJobExecutor
    {
        private readonly IRequestService requestService;
        private readonly IFactory<IVariables> variables;
        private readonly ILog logger;
        private readonly INamedLocker namedLocker;

        /// <summary>
        /// Limit on how long the execution history record may take to appear after the run is
        /// started; with a 3-second poll that is about ten polls.
        /// </summary>
        private readonly TimeSpan childStartTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Limit on waiting for a stopped instance to leave the running state in CancelJobAsync.
        /// </summary>
        private readonly TimeSpan childStopTimeout = TimeSpan.FromSeconds(180);
        /// <summary>
        /// Pause before every poll in both the start loop and the stop loop.
        /// </summary>
        private readonly TimeSpan childPingDelay = TimeSpan.FromSeconds(3);

        public SystemJobExecutor(ILog logger, INamedLocker namedLocker,
            IRequestService requestService, IFactory<IVariables> variables)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.variables = variables;
            this.namedLocker = namedLocker;
        }

        public async Task RecoverAsync(IJobActionContext context,
            job systemJob, RestoreSystemJobTarget target,
            string targetUniqueName, string historyItemName)
        {
            await ExecuteSystemJobAsync(context, systemJob,
                target, targetUniqueName, historyItemName,
                string.Format(Messages.Job_ControllerRecoveryOperation,
                target.Controller?.GetObjectName()), false);
        }

        public async Task BackupAsync(IJobActionContext context,
            job systemJob, BackupSystemJobTarget target,
            string targetUniqueName, string historyItemName)
        {
            await ExecuteSystemJobAsync(context, systemJob,
                target, targetUniqueName, historyItemName,
                string.Format(Messages.Job_ControllerBackupOperation,
                target.Controller?.GetObjectName()), false);
        }

        public async Task VerifyAsync(IJobActionContext context,
            job systemJob, SystemJobTarget target,
            string targetUniqueName, string historyItemName)
        {
            // Only the verification path sends verify as true, which reaches the child run as the
            // "verification" parameter.
            await ExecuteSystemJobAsync(context, systemJob,
                target, targetUniqueName, historyItemName,
                string.Format(Messages.Job_ControllerVerificationOperation,
                target.Controller?.GetObjectName()), true);
        }

        private async Task ExecuteSystemJobAsync(IJobActionContext context,
           job executorJob, SystemJobTarget target,
           string targetUniqueName, string historyItemName, string operation, bool verify)
        {
            // Lock names are per target, for example targetUniqueName "dc1" gives "FR_dc1"; the
            // target name is used only when the unique name is null.
            string lockName = "FR_" + (targetUniqueName ?? target.TargetName);
            string dcName = target.JobSettings.name;
            IDisposable operationLock = null;

            try
            {
                logger.Info($"Running '{executorJob?.objectName}'" +
                        $" DC name: {dcName} Target: {target.TargetName} Lock: {lockName}");

                // A non-blocking attempt first, so a waiting message can be reported before
                // blocking.
                var lockResult = await namedLocker.TryLockAsync(lockName, operation);
                if (lockResult.Lock == null)
                {
                    // When the lock is held and its owner data is a string, the owner is reported
                    // and the call waits on the context's cancellation token. Otherwise no wait
                    // happens and operationLock stays null.
                    if (lockResult.OwnerData is string ownerName)
                    {
                        await context.Messages.ReportAsync(string.Format(
                            Messages.Forest_ConcurrentOperationWaiting, ownerName),
                            severity.informational, target: target.JobSettings);

                        operationLock = await namedLocker.LockAsync(lockName,
                            context.CancellationToken, operation);
                    }
                }
                else
                {
                    operationLock = lockResult.Lock;
                }

                // Preset to success so that, after the loop, a cancelled result set inside it can
                // be told apart and kept.
                target.ExecutionResult = executionResult.success;
                string historyItemValue = null;
                // The history item name is a template. It is expanded in a fresh variable set
                // filled from the context's public variables, with Controller and
                // ControllerSettings added.
                if (!string.IsNullOrEmpty(historyItemName))
                {
                    IVariables ssVariables = variables.CreateInstance();
                    context.PublicVariables.Copy(ssVariables);
                    ssVariables.Set("Controller", target.Controller);
                    ssVariables.Set("ControllerSettings", target.JobSettings);
                    historyItemValue = await ssVariables.ExpandAsync(historyItemName);
                }

                // Fallback name when there is no template or it expands to empty: for example job
                // "Backup" and DC "DC01" give "Backup - DC01", or just "Backup" without a DC name.
                if (string.IsNullOrEmpty(historyItemValue))
                {
                    historyItemValue = executorJob.name;
                    if (!string.IsNullOrEmpty(dcName))
                    {
                        historyItemValue = historyItemValue + " - " + dcName;
                    }
                }

                // instanceId is the target's RecordId, the same id the loop below looks up in
                // execution history. linkedObjects ties the run to the controller settings'
                // executionHistory.
                var actionParams = new Dictionary<string, object>
                {
                    { "instanceId", target.RecordId },
                    { "executionPath", context.FullExecutionPath },
                    { "instanceName", historyItemValue },
                    { "parameters", target.ExecutorJobParams },
                    { "linkedObjects", new []
                        {
                            GraphPath.Build(target.JobSettings.GetObjectPath(), "executionHistory")
                        }
                    },
                    { "verification", verify},
                    { "targetObject", target.JobSettings}
                };
                await context.Messages.ReportAsync(string.Format(
                    Messages.Forest_StartingJobInstance, historyItemValue),
                    severity.informational, target: target.JobSettings);

                await requestService.ExecuteActionAsync(GraphPath.Build(
                    GraphPath.Jobs, executorJob.GetId(), "cyverex.graph.customRun"),
                    actionParams);

                // The start deadline only matters while no record exists; once the record appears,
                // waiting for idle has no time limit.
                var startTimeout = DateTime.UtcNow + this.childStartTimeout;
                jobRecord jobInstance;

                // Each pass sleeps first and then fetches. The loop ends when the record exists
                // and is idle, on cancellation, or through the timeout exception.
                do
                {
                    await Task.Delay(childPingDelay);
                    jobInstance = await requestService.TryGetAsync<jobRecord>(
                        GraphPath.Build(GraphPath.ExecutionHistory, target.RecordId));

                    if (context.IsCancellationRequested)
                    {
                        // Cancellation is checked after the fetch, so CancelJobAsync receives
                        // whatever record was found, possibly null.
                        await CancelJobAsync(context, jobInstance);
                        target.ExecutionResult = executionResult.cancelled;
                        break;
                    }

                    if (jobInstance == null &&
                        DateTime.UtcNow > startTimeout)
                    {
                        throw new TimeoutException();
                    }

                } while (jobInstance == null ||
                    jobInstance.executionState != executionState.idle);

                // The record's result and errors replace the preset success only when the loop did
                // not end by cancellation.
                if (target.ExecutionResult != executionResult.cancelled)
                {
                    target.ExecutionResult = jobInstance.executionResult;
                    target.ExecutionErrors = jobInstance.errors;
                }
            }
            catch (OperationCanceledException oce)
            {
                logger.Error($"Host {operation} is cancelled {dcName} ", oce);
                // Any cancellation exception from the lock wait, the requests or the delays lands
                // here and turns into a cancelled result.
                target.ExecutionResult = executionResult.cancelled;
                target.ExecutionErrors = oce.ToExecutionErrors();
            }
            catch (Exception e)
            {
                logger.Error("FR system job execution failed. Host: " + dcName +
                    " Job: " + executorJob.GetName(), e);

                // Every other exception, including the start timeout, becomes a failure carrying
                // that exception's errors.
                target.ExecutionResult = executionResult.failure;
                target.ExecutionErrors = e.ToExecutionErrors();
            }
            finally
            {
                // Released on every path; it is null when no lock was obtained.
                operationLock?.Dispose();
            }

            if (target.ExecutionErrors?.Any() == true)
            {
                // Each error keeps its code and type, but its message is wrapped with the
                // operation text.
                target.ExecutionErrors = target.ExecutionErrors.Select(e =>
                new executionError
                {
                    code = e.code,
                    message = string.Format(Messages.Job_ControllerSystemJobErrors,
                    operation, e.message),
                    type = e.type
                }).ToArray();
            }
            else if (target.ExecutionResult == executionResult.failure)
            {
                // A failure that reported no errors still gets one generic error naming the
                // operation, so the report step below has something to show.
                target.ExecutionErrors = new[] {
                        new executionError
                        {
                            message = string.Format(Messages.Job_ControllerSystemJobFailed, operation)
                        }
                    };
            }

            if (target.ExecutionErrors?.Any() == true)
            {
                // Errors count as error severity only on failure; with a success or cancelled
                // result they are shown as warnings.
                var msgSeverity = target.ExecutionResult == executionResult.failure ?
                        severity.error : severity.warning;

                foreach (var error in target.ExecutionErrors)
                {
                    await context.Messages.ReportAsync(error.message, msgSeverity,
                        target: target.JobSettings);
                }
            }

            // A closing message is reported only for success or cancellation; a failure is already
            // covered by its error messages.
            if (target.ExecutionResult == executionResult.success)
            {
                await context.Messages.ReportAsync(string.Format(
                    Messages.Job_ControllerSystemJobCompleted, operation),
                     severity.informational, target: target.JobSettings);
            }
            else if (target.ExecutionResult == executionResult.cancelled)
            {
                await context.Messages.ReportAsync(string.Format(
                    Messages.Job_ControllerSystemJobCancelled, operation),
                        severity.warning, target: target.JobSettings);
            }
        }

        /// <summary>
        /// Best effort stop of a running child instance: exceptions are logged and swallowed, so
        /// the caller still marks the target cancelled.
        /// </summary>
        private async Task CancelJobAsync(IJobActionContext context,
            jobRecord systemJobInstance)
        {
            try
            {
                // A null record means the run has not appeared yet, so there is nothing to stop.
                if (systemJobInstance == null)
                {
                    return;
                }

                await context.Messages.SaveMessageAsync(
                    string.Format(Messages.Forest_CancellingJobInstance,
                    systemJobInstance.GetObjectName()),
                    severity.informational);

                await requestService.ExecuteActionAsync(
                    GraphPath.Build(systemJobInstance.GetObjectPath(),
                    "cyverex.graph.stop"), null);

                var stopTimeout = DateTime.UtcNow + childStopTimeout;

                do
                {
                    await Task.Delay(childPingDelay);

                    var record = await requestService.TryGetAsync<jobRecord>(
                        systemJobInstance.GetObjectPath());

                    // The wait ends once the record is gone or no longer running, or after
                    // childStopTimeout, whichever comes first.
                    if (record == null || record.executionState != executionState.running)
                    {
                        break;
                    }

                } while (DateTime.UtcNow <= stopTimeout);
            }
            catch (Exception e)
            {
                logger.Error($"FR system job cancellation failed. Instance: {systemJobInstance}", e);
            }
        }
    }
}

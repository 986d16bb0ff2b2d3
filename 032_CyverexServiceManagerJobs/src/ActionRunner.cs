/*
 * Runs one configured job action through its lifecycle, from pre-checks and execution to retry on
 * matching errors and completion reporting, and also serves streamed data and query-parameter
 * requests for the action. Every path passes through PreExecuteAsync, which initialises public
 * variables, runs the execute-condition check and marks the action running only while
 * ExecutionReport.Stage is still its default value. RunAsync then loops ExecuteAsync while
 * HandleRetriableErrorsAsync allows a retry, marks the stage Executed and calls CompleteAsync. The
 * ActionContext's ExecutionReport is the shared state: its Stage gates re-entry, and its results
 * and counters are persisted through IJobTraits.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;

namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    /// Public entry points catch and log exceptions instead of rethrowing them, so one failing
    /// action does not abort the caller.
    /// </summary>
    public class ActionRunner : IActionRunner
    {
        /// <summary>
        /// Collaborators are injected once; jobTraits persists action instance state and the other
        /// two services scope per-action performance counters.
        /// </summary>
        private readonly ILog logger;
        private readonly IJobTraits jobTraits;
        private readonly IExecutionContextService executionContextService;
        private readonly IPerfCounterService perfCounterService;

        public ActionRunner(ILog logger,
            IJobTraits jobTraits,
            IPerfCounterService perfCounterService,
            IExecutionContextService executionContextService)
        {
            this.logger = logger;
            this.jobTraits = jobTraits;
            this.perfCounterService = perfCounterService;
            this.executionContextService = executionContextService;
        }

        #region Public
        /// <summary>
        /// When RunAsync throws, only the parts of the report that are still unset are filled, so a
        /// result already written by ExecuteAsync or SkipActionAsync is kept.
        /// </summary>
        public async Task RunActionAsync(ActionContext context)
        {
            try
            {
                await RunAsync(context);
            }
            catch (Exception e)
            {
                var report = context.ExecutionReport;
                // A report that still says none is resolved to cancelled if cancellation was
                // requested, otherwise to failure.
                if (report.ExecutionResult == executionResult.none)
                {
                    report.ExecutionResult = context.IsCancellationRequested ? executionResult.cancelled : executionResult.failure;
                }

                if (report.ActionResult == null)
                {
                    report.ActionResult = new commonActionResult
                    {
                        errors = e.ToExecutionErrors(),
                        id = context.ActionId,
                        name = context.ActionConfig.name,
                    };
                }

                logger.Error($"Action {context.ActionId} has failed. Result: {report.ExecutionResult}", e);
            }
        }

        /// <summary>
        /// Skips the action on the caller's request; a failure while recording the skip is only
        /// logged.
        /// </summary>
        public async Task SkipActionAsync(ActionContext context)
        {
            try
            {
                await SkipActionAsync(context, string.Format(Messages.Job_ActionSkipped, context.ActionConfig.name));
            }
            catch (Exception e)
            {
                logger.Error($"Failed to skip action {context.ActionId}.", e);
            }
        }

        /// <summary>
        /// Returns true only when the action is enabled, has passed PreExecuteAsync and its own
        /// PutDataAsync asks for more data; cancellation is checked outside the try, so it
        /// propagates to the caller.
        /// </summary>
        public async Task<bool> PutDataAsync(ActionContext context, JobActionData data)
        {
            context.ThrowIfCancellationRequested();
            bool continueDataWriting = false;

            if (context.ActionConfig.disabled)
            {
                return continueDataWriting;
            }

            try
            {
                // Passing false means no execution context is set during the pre-check.
                if (await PreExecuteAsync(context, false))
                {
                    continueDataWriting = await context.JobAction.PutDataAsync(context, data);
                }
            }
            catch (Exception e)
            {
                // Errors are reported through the action's message channel and the method returns
                // false rather than throwing.
                await context.Messages.ReportErrorAsync(e.Message);
            }

            return continueDataWriting;
        }

        /// <summary>
        /// Returns null when the action is disabled, skipped, already completed or failed;
        /// otherwise returns what the action builds from the default parameters.
        /// </summary>
        public async Task<QueryParameters> GetQueryParamsAsync(ActionContext context, IRequestPath path, QueryParameters defaultParams)
        {
            context.ThrowIfCancellationRequested();
            if (context.ActionConfig.disabled)
            {
                return null;
            }

            try
            {
                if (await PreExecuteAsync(context, false))
                {
                    return await context.JobAction.GetQueryParamsAsync(context, path, defaultParams);
                }
            }
            catch (Exception e)
            {
                await context.Messages.ReportErrorAsync(e.Message);
            }

            return null;
        }

        #endregion
        #region Private
        /// <summary>
        /// Disabled actions are recorded as skipped and never reach PreExecuteAsync, so they are
        /// not marked running.
        /// </summary>
        private async Task RunAsync(ActionContext context)
        {
            var config = context.ActionConfig;
            logger.Info("Executing action " + context.ActionId + " Type: " + config.objectType);

            if (config.disabled)
            {
                await SkipActionAsync(context, string.Format(Messages.Job_ActionDisabled, config.name));
                return;
            }

            if (!await PreExecuteAsync(context, true))
            {
                return;
            }

            // Each pass runs the action once; the loop repeats only when the result is failure and
            // HandleRetriableErrorsAsync has waited out a retry delay.
            bool hasRetriableErrors;
            do
            {
                await ExecuteAsync(context);
                hasRetriableErrors = context.ExecutionReport.ExecutionResult == executionResult.failure;
                if (hasRetriableErrors)
                {
                    hasRetriableErrors = await HandleRetriableErrorsAsync(context);
                }

            } while (hasRetriableErrors);

            // The stage is set to Executed before completion, so a failure in the action's
            // CompleteAsync leaves it at Executed rather than Completed.
            context.ExecutionReport.Stage = ActionStage.Executed;
            await CompleteAsync(context);
        }

        /// <summary>
        /// Writes a skipped, idle-run result and marks the stage Completed, which makes later
        /// PreExecuteAsync calls return false for this action.
        /// </summary>
        private async Task SkipActionAsync(ActionContext context, string reason)
        {
            context.ExecutionReport.ActionResult = new commonActionResult
            {
                name = context.ActionConfig.name,
                id = context.ActionId,
                executionResult = executionResult.skipped,
                idleRun = true
            };
            context.ExecutionReport.Stage = ActionStage.Completed;
            await context.Messages.ReportAsync(reason);
            await jobTraits.SkipActionAsync(context.JobContext.JobInstanceId, context.ActionId, context.ExecutionReport.ActionResult);
        }

        /// <summary>
        /// Returns false and records a skip when the job context is not a JobContext, the job was
        /// aborted, or the action's own conditions refuse execution; errors from the check are
        /// logged and rethrown.
        /// </summary>
        private async Task<bool> PreCheckAsync(ActionContext context, bool overrideExecutionContext)
        {
            context.ThrowIfCancellationRequested();

            IExecutionContext executionContext = overrideExecutionContext ? SetExecutionContext(context) : null;
            try
            {
                // The && chain short-circuits, so the action's condition check runs only for a
                // JobContext that is not aborted.
                bool valid = (context.JobContext is JobContext rch) && !rch.IsExecutionAborted &&
                             await context.JobAction.CheckExecuteConditionsAsync(context);

                if (!valid)
                {
                    logger.Info("Action " + context.Name + " won't be executed");
                    await SkipActionAsync(context, string.Format(Messages.Job_ActionSkipped, context.ActionConfig.name));
                }

                return valid;
            }
            catch (Exception e)
            {
                logger.Error("Action " + context.ActionId + " pre-check has failed.", e);
                throw;
            }
            finally
            {
                // Counters are collected only when a context was set here, because they are read
                // from that execution context before it is disposed.
                if (executionContext != null)
                {
                    CollectPerfCounters(context);
                    executionContext?.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs or verifies the action and resolves the report's ExecutionResult; exceptions are
        /// turned into a failure or cancelled report instead of being thrown, which is what lets
        /// RunAsync inspect the result and retry.
        /// </summary>
        private async Task ExecuteAsync(ActionContext context)
        {
            var report = context.ExecutionReport;
            try
            {
                context.ThrowIfCancellationRequested();

                using (SetExecutionContext(context))
                {
                    if (context.Verification)
                    {
                        report.ActionResult = await context.JobAction.VerifyAsync(context);
                    }
                    else
                    {
                        report.ActionResult = await context.JobAction.ExecuteAsync(context);
                    }

                    // Counters are gathered inside the using block, while the action's execution
                    // context is still active.
                    CollectPerfCounters(context);
                }

                if (report.ActionResult != null)
                {
                    // A requested cancellation overrides whatever result the action reported.
                    report.ExecutionResult = context.IsCancellationRequested ? executionResult.cancelled : report.ActionResult.executionResult;
                    if (report.ExecutionResult == executionResult.none)
                    {
                        // An action that reports none is resolved by its errors, for example two
                        // errors give warning and null or empty errors give success.
                        report.ExecutionResult = report.ActionResult.errors != null && report.ActionResult.errors.Any() ? executionResult.warning : executionResult.success;
                    }
                    else if (report.ExecutionResult == executionResult.cancelled && report.ActionResult.errors?.Any() == false)
                    {
                        report.ActionResult.errors = JobExtension.CreateCancellationError();
                    }
                }
                else
                {
                    // A null result from the action counts as a successful run whose recorded
                    // action result is marked skipped.
                    report.ExecutionResult = executionResult.success;
                    report.ActionResult = new commonActionResult
                    {
                        id = context.ActionId,
                        name = context.ActionConfig.name,
                        executionResult = executionResult.skipped
                    };
                }

                logger.Info($"Action {context.ActionId} has completed. Type: {context.ActionConfig.objectType} Execution result: {report.ExecutionResult}");
            }
            catch (Exception e)
            {
                executionResult result = context.IsCancellationRequested
                    ? executionResult.cancelled
                    : executionResult.failure;

                report.ExecutionResult = result;
                report.ActionResult = new commonActionResult
                {
                    errors = e.ToExecutionErrors(),
                    id = context.ActionId,
                    name = context.ActionConfig.name,
                };

                logger.Error($"Action {context.ActionId} has failed. Result: {result}", e);
            }
        }

        /// <summary>
        /// The action's own failure in CompleteAsync is logged, and the completion state is
        /// persisted afterwards either way.
        /// </summary>
        public async Task CompleteAsync(ActionContext context)
        {
            try
            {
                await context.JobAction.CompleteAsync(context);
                context.ExecutionReport.Stage = ActionStage.Completed;
            }
            catch (Exception e)
            {
                logger.Error("Job action " + context.ActionId + " post-execute failed", e);
            }

            await SetCompletionStateAsync(context);
        }

        private IExecutionContext SetExecutionContext(ActionContext action)
        {
            // The context is keyed by the job rule's name and is disposed by the caller to end the
            // scope.
            return executionContextService.Set(action.JobContext.Rule.name, action);
        }

        /// <summary>
        /// Persists the final result, action result and counters, then reports the result through
        /// the context; failures here are logged as warnings and not rethrown.
        /// </summary>
        private async Task SetCompletionStateAsync(ActionContext actionContext)
        {
            try
            {
                var report = actionContext.ExecutionReport;
                logger.Debug($"AR: completing action instance {actionContext.ActionId} Name: {actionContext.ActionRecord.name} Result: {report.ExecutionResult}");
                await jobTraits.CompleteActionAsync(actionContext.JobContext.JobInstanceId, actionContext.ActionId, report.ExecutionResult, report.ActionResult, report.PerformanceCounters);
                await actionContext.ReportExecutionAsync(report.ExecutionResult);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to update action instance " + actionContext.ActionId, e);
            }
        }

        /// <summary>
        /// Returns true after waiting the configured delay when the report's errors match a
        /// configured retriable error that has retries left; returns false when nothing is
        /// configured or matched, the count is used up, or the wait fails or is cancelled.
        /// </summary>
        private async Task<bool> HandleRetriableErrorsAsync(ActionContext context)
        {
            var executionReport = context.ExecutionReport;
            if (context.ActionConfig.retriableErrors == null || !context.ActionConfig.retriableErrors.Any() ||
                executionReport.Errors == null || !executionReport.Errors.Any())
            {
                return false;
            }

            var retriable = context.ActionConfig.retriableErrors.Where(r => executionReport.Errors.Any(e => MatchesRetriableError(r, e))).ToArray();

            if (!retriable.Any())
            {
                return false;
            }
            logger.Warn("Matched retriable errors: " + string.Join("\r\n", retriable.Select(a => a.ToString())));

            if (context.LastRetriableError != null)
            {
                var match = retriable.FirstOrDefault(f => IsSameRetriableError(f, context.LastRetriableError));
                if (match != null)
                {
                    if (context.LastRetriableError.retryCount == 0)
                    {
                        logger.Warn($"Max retry count is reached: {context.LastRetriableError}");
                        return false;
                    }

                    logger.Warn($"Max retry count is not reached yet: {context.LastRetriableError}");
                }
            }
            else
            {
                // The first matched rule is cloned, so decrementing retryCount below does not
                // change the action configuration; with retryCount 2 the action runs once, is
                // retried twice (count 1, then 0), and the third failure stops the loop.
                context.LastRetriableError = retriable.FirstOrDefault().Clone().ToDerivedType<retriableError>();
            }

            try
            {
                // Prefers the error that matches the stored rule for the warning text, falling
                // back to the first error.
                executionError error = executionReport.Errors.FirstOrDefault(e => MatchesRetriableError(context.LastRetriableError, e)) ??
                                     executionReport.Errors.FirstOrDefault();

                await context.Messages.ReportWarningAsync(Messages.Jobs_ActionRetrying, error.message);

                context.LastRetriableError.retryCount--;
                var delay = TimeSpan.FromSeconds(context.LastRetriableError.retryDelay);
                logger.Info($"Delaying execution for {delay}");
                // Cancellation during the delay throws, which the catch turns into false so no
                // further retry runs.
                await Task.Delay(delay, context.CancellationToken);

                return true;
            }
            catch (Exception e)
            {
                logger.Warn("Error retrying aborted: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Only the database-request and remote-request counters are collected, and they are merged
        /// into the counters already on the report, so repeated runs within one action build on the
        /// earlier values.
        /// </summary>
        private void CollectPerfCounters(ActionContext context)
        {
            performanceCounterType[] types = new[] {performanceCounterType.databaseRequestsByJob, performanceCounterType.remoteRequestsByJob};
            var counters = perfCounterService.GetContextCounters(types);

            context.ExecutionReport.PerformanceCounters = context.ExecutionReport.PerformanceCounters.MergeCounters(counters).ToArray();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns false once the action is Completed; the initialisation block runs only while
        /// Stage is the default zero value, so repeated data or query calls initialise the action
        /// once.
        /// </summary>
        private async Task<bool> PreExecuteAsync(ActionContext context, bool overrideExecutionContext)
        {
            if (context.ExecutionReport.Stage == ActionStage.Completed)
            {
                return false;
            }

            if (context.ExecutionReport.Stage == 0)
            {
                // The previous action's record is moved to LastAction before Action is
                // overwritten, so the next action can still read the one before it.
                actionRecord action = context.PublicVariables.Get<actionRecord>("Action");
                if (action != null)
                {
                    context.PublicVariables.Set("LastAction", action);
                }

                context.PublicVariables.Set("ActionName", context.Name);
                context.PublicVariables.Set("ActionConfig", context.ActionConfig);
                context.PublicVariables.Set("Action", context.ActionRecord);

                if (!await PreCheckAsync(context, overrideExecutionContext))
                {
                    return false;
                }

                // The start time returned by the job store is copied into the in-memory record, so
                // both agree before the action is reported as running.
                DateTime actionStartedDateTime = await jobTraits.SetActionRunningAsync(context.JobContext.JobInstanceId, context.ActionId);
                context.ActionRecord.startedDateTime = actionStartedDateTime;
                context.ActionRecord.executionState = executionState.running;
                await context.ReportExecutionAsync(executionResult.none);
                context.ExecutionReport.Stage = ActionStage.Inited;
            }

            return true;
        }

        /// <summary>
        /// Matches by type, by code or by message, in that order; for example an execution type
        /// "System.TimeoutException" matches a rule type "TimeoutException" through the segment
        /// after the last dot.
        /// </summary>
        internal static bool MatchesRetriableError(retriableError retriable, executionError execution)
        {
            if (execution.type != null && retriable.type != null)
            {
                if (string.Equals(retriable.type, execution.type, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (string.Equals(retriable.type, execution.type.Split('.').LastOrDefault(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // A null rule code is skipped rather than matched against a null execution code.
            if (retriable.code != null && string.Equals(retriable.code, execution.code, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (retriable.message == null || execution.message == null)
            {
                return false;
            }

            // Message matching is a case-insensitive substring test, so a rule message "timeout"
            // matches "Request Timeout occurred".
            return execution.message.Contains(retriable.message, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rule identity uses case-sensitive equality of message, type and code, unlike the
        /// case-insensitive matching against execution errors.
        /// </summary>
        internal static bool IsSameRetriableError(retriableError left, retriableError right)
        {
            return left.message == right.message && left.type == right.type && left.code == right.code;
        }

        #endregion
    }
}

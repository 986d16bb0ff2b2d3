/*
 * Holds the runtime state of one action inside a job. It exposes the action's record and config,
 * the job's variables, cancellation token and verification mode, and sends all message output
 * through an ActionMessages instance built in the constructor. Callers allocate typed results with
 * AllocateResult, and ReportExecutionAsync maps the final result to an event-log entry. Retry
 * decisions come from GetRetry, which checks exception errors against the config's retriable-error
 * list using IsRetriable. Verification messages are also kept in a thread-safe bag that callers
 * read back through VerificationMessages.
 */
#nullable enable
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using MoreLinq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs
{
    public class ActionContext : IJobActionContext, IActionContext, IErrorHandler
    {
        private readonly ILog logger;
        private readonly JobContext jobContext;
        private readonly ActionMessages actionMessages;
        /// <summary>
        /// Collects each non-null message returned by ReportVerificationtAsync; nothing in this
        /// class removes entries.
        /// </summary>
        private readonly ConcurrentBag<executionMessage> verifyMessages;

        public ActionContext(
            log4net.ILog logger,
            IJobAction jobAction,
            IRequestService requestService,
            IMessageLogger messageLogger,
            IActionDataReceiver dataReceiver,
            JobContext jobContext,
            actionRecord actionInstance, 
            actionConfig actionConfig,
            IFactory<IVariables> variablesFactory,
            IJobWorkflowService jobWorkflowService)
        {
            this.logger = logger;
            this.jobContext = jobContext;
            this.ActionRecord = actionInstance;
            this.ActionConfig = actionConfig;
            this.DataReceiver = dataReceiver;
            // Joins the record's executionPath with its id; ActionMessages uses the result as the
            // logging path for every message.
            this.FullExecutionPath = new ExecutionPath(actionInstance.executionPath, actionInstance.id).Path;
            this.JobAction = jobAction;
            // This must run after ActionRecord is assigned, because ActionId reads ActionRecord.id
            // and would throw on a null record.
            this.ExecutionReport = new ExecutionReport
            {
                ActionId = this.ActionId,
                ActionConfig = this.ActionConfig
            };
            // Blocks the constructor until the workflow lookup finishes; the service receives this
            // before actionMessages and the variables are assigned.
            var workflowItem = AsyncHelper.Run(() => jobWorkflowService.GetActionItemAsync(this));

            // A null workflow item or target leaves ActionMessages with no default target, so
            // messages sent without an explicit target carry none.
            this.actionMessages = new ActionMessages(logger, this, messageLogger, workflowItem?.TargetObject, requestService, jobContext);
            // PublicVariables is the job's own instance, shared by every action, while
            // RuntimeVariables is a new instance from the factory for each action.
            PublicVariables = this.JobContext.PublicVariables;
            RuntimeVariables = variablesFactory.GetInstance();
            this.verifyMessages = new ConcurrentBag<executionMessage>();
        }

        public bool Verification => 
            this.jobContext.Verification;
        public string FullExecutionPath { get; }
        public actionRecord ActionRecord { get; }
        public actionConfig ActionConfig { get; set; }
        public executionResult ExecutionResult => 
            this.ExecutionReport.ExecutionResult;

        internal retriableError? LastRetriableError { get; set; }

        public IEnumerable<executionMessage> VerificationMessages => 
            this.verifyMessages;

        public string ActionId => 
            this.ActionRecord.id;

        public string Name => 
            this.ActionRecord.name;

        public IJobContext JobContext => 
            this.jobContext;

        public IActionDataReceiver DataReceiver { get; }

        internal ExecutionReport ExecutionReport { get; }

        internal IJobAction JobAction { get; }


        public IVariables RuntimeVariables { get; }

        public IVariables PublicVariables { get; }

        public CancellationToken CancellationToken => 
            this.jobContext.CancellationToken;

        public bool IsCancellationRequested => 
            this.jobContext.IsCancellationRequested;


        public IActionMessages Messages => 
            this.actionMessages;

        /// <summary>
        /// The context is its own error handler; GetRetry and OnRetryAsync provide the retry
        /// policy.
        /// </summary>
        public IErrorHandler ErrorHandler => this;

        public void ThrowIfCancellationRequested() => 
            this.jobContext.ThrowIfCancellationRequested();

        /// <summary>
        /// Returns null when the config is not of type T rather than throwing.
        /// </summary>
        public T? GetConfig<T>() where T : actionConfig => 
            this.ActionConfig as T;

        /// <summary>
        /// The optional flags are set only when true, and errors is assigned only when non-empty.
        /// For example, failure with stopExecution true yields ruleExecutionAborted true while
        /// idleRun keeps its default.
        /// </summary>
        public T AllocateResult<T>(executionResult executionResult = executionResult.success, bool idleRun = false, bool stopExecution = false, executionError[]? errors = null) where T : actionResult, new()
        {
            var msg = new T
            {
                id = this.ActionId,
                executionResult = executionResult,
                name = this.ActionConfig.name
            };
            if (stopExecution) 
                msg.ruleExecutionAborted = true;
            
            if (idleRun) 
                msg.idleRun = true;
            
            if (errors != null && errors.Any()) 
                msg.errors = errors;
            
            return msg;
        }

        internal async Task ReportExecutionAsync(executionResult execution)
        {
            // Name, action id and job instance id go into every event entry; Duration is added
            // below when it applies.
            var messageParams = new List<keyValuePair>();
            messageParams.AddRange(MessageParams.Build(
                "Action", this.Name,
                "Action ID", this.ActionId,
                "Execution ID", this.jobContext.JobInstanceId));

            EventLogId eventId;
            switch (execution)
            {
                case executionResult.skipped:
                    eventId = EventLogId.ActionSkipped;
                    break;
                case executionResult.success:
                    eventId = EventLogId.ActionCompletedSuccessfully;
                    break;
                case executionResult.warning:
                    eventId = EventLogId.ActionCompletedWithWarnings;
                    break;
                case executionResult.cancelled:
                    eventId = EventLogId.ActionCancelled;
                    break;
                case executionResult.failure:
                    eventId = EventLogId.ActionCompletedWithErrors;
                    break;
                // Any other result value logs no event at all.
                default:
                    return;
            }
            // Skipped actions get no Duration. A missing start time passes a null duration.
            // Example: start 10:00:00 UTC and now 10:00:05 gives 5 seconds.
            if (execution != executionResult.skipped)
                messageParams.AddRange(MessageParams.Build(
                    "Duration", this.ActionRecord.startedDateTime != null 
                        ? (TimeSpan?)(DateTime.UtcNow - this.ActionRecord.startedDateTime.Value)
                        : (TimeSpan?)null));
            // A logging failure is only written as a warning, so reporting can never fail the
            // action itself.
            try
            {
                await this.actionMessages.LogEventAsync(
                null, null,
                eventId,
                messageParams.ToArray(),
                this.ExecutionReport.Errors,
                this.Name);
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to log event {eventId}", ex);
            }
        }

        public async Task SetProgressAsync(int processed, int total)
        {
            // A cancelled job throws here before any progress is sent.
            ThrowIfCancellationRequested();
            await this.jobContext.ReportProgressAsync(this.ActionId, processed, total);
        }

        public async Task ReportStatsAsync(statsCounter[] statsCounters) =>
            await this.jobContext.ReportStatsAsync(this.ActionId, statsCounters);

        /// <summary>
        /// Only messages actually created are added to the bag returned by VerificationMessages.
        /// </summary>
        public async Task<executionMessage?> ReportVerificationtAsync(string message, severity severity, GraphObject? target)
        {
            var msg = await this.actionMessages.ReportVerificationtAsync(message, severity, target);
            if (msg != null) this.verifyMessages.Add(msg);
            return msg;
        }

        public Task ReportModeMessageAsync(severity severity, GraphObject? target, string message, params object[] args)
        {
            // In verification mode the text goes to the verification channel, tagged and
            // collected; otherwise it becomes an ordinary message. SafeFormat applies the args in
            // both cases.
            if (Verification)
                return ReportVerificationtAsync(message.SafeFormat(args), severity, target);
            else
                return Messages.ReportAsync(message.SafeFormat(args), severity, null, target);
        }
        /// <summary>
        /// Returns parameters for the first configured retriable error that matches any error
        /// parsed from the exception. It returns null when the list is missing or empty or nothing
        /// matches. RetryPower is always 0, and the retry count and delay come straight from
        /// config.
        /// </summary>
        public ErrorRetryParameters? GetRetry(Exception exception)
        {
            if (this.ActionConfig?.requestRetriableErrors?.Any() == true)
            {
                var parsed = exception.ToExecutionErrors();
                var retriableError = this.ActionConfig.requestRetriableErrors.FirstOrDefault(er =>
                parsed.Any(ex => IsRetriable(er, ex)));
                if (retriableError != null)
                {
                    return new ErrorRetryParameters
                    {
                        Message = retriableError.message,
                        RetryCount = retriableError.retryCount,
                        RetryPower = 0,
                        RetryTimeout = retriableError.retryDelay,
                        Type = retriableError.type
                    };
                }
            }
            return null;
        }
        /// <summary>
        /// Reports each retry only when debug level is enabled, and swallows every exception so a
        /// logging problem cannot break the retry loop.
        /// </summary>
        public async Task OnRetryAsync(Exception ex, TimeSpan delay, int attempt)
        {
            try
            {
                if (await actionMessages.IsLevelEnabledAsync(severity.debug))
                {
                    var msg = Resources.Messages.Job_RetryingRequest.SafeFormat(attempt, delay, ex.Message);
                    await actionMessages.ReportAsync(msg, severity.debug);
                }
            }
            catch { }
        }

        /// <summary>
        /// The checks are alternatives: a match on type, code or message is enough.
        /// </summary>
        internal static bool IsRetriable(retriableError retriable, executionError executionError)
        {
            if (retriable.type != null)
            {
                if (retriable.type.Is(executionError.type)) return true;
                // Also compares the last dot-separated segment, so for an error type of
                // "System.Net.WebException" the configured type is also checked against
                // "WebException".
                if (retriable.type.Is(executionError.type.Split('.')
                    .LastOrDefault())) return true;
            }

            if (retriable.code != null &&
                retriable.code.Is(executionError.code)) return true;
            // Case-insensitive substring match, so a configured message "timed out" matches "The
            // operation Timed Out.".
            if (retriable.message != null && executionError.message != null &&
                executionError.message.Contains(retriable.message, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}

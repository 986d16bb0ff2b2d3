/*
 * Writes the start and stop events of an alerting rule run through IMessageLogger, which the class
 * receives in its constructor. Both methods turn a null context into a no-op and build an
 * ExecutionPath from the run record's executionPath and the run's instance ID. Each event carries
 * the rule name, rule ID and execution ID as labelled parameters, with the run record, the target
 * object and a null host. The stop method also adds a duration and picks among three event IDs
 * from the run's result and any fatal exception.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting.Jobs;

public class AlertRuleMessages : IJobMessages
{
    private readonly ILog logger;
    private readonly IMessageLogger messageLogger;

    /// <summary>
    /// Keeps both dependencies as given, with no null checks, so a null messageLogger fails only
    /// when an event is written.
    /// </summary>
    public AlertRuleMessages(ILog logger, IMessageLogger messageLogger)
    {
        #region Args
        
        this.logger = logger;
        this.messageLogger = messageLogger;

        #endregion
    }
    public async Task LogJobStartAsync(IJobContext jobContext)
    {
        // The check comes before the ExecutionPath is built, since building it reads
        // jobContext.JobInstance.
        if (jobContext == null)
            return;

        // The path is built from the run record's stored path and this run's instance ID, and only
        // its Path string is passed on.
        var executionPath = new ExecutionPath(jobContext.JobInstance.executionPath, jobContext.JobInstanceId);

        // The start event has no duration or errors, and the rule name is also passed as the
        // single message argument.
        await messageLogger.LogMessageAsync(executionPath.Path,
                                            jobContext.JobInstance,
                                            host: null,
                                            target: jobContext.TargetObject,
                                            eventId: EventLogId.AlertingRuleStarted,
                                            parameters: MessageParams.Build("Alerting Rule",
                                                                               jobContext.Name,
                                                                               "Alerting Rule ID", jobContext.JobId,
                                                                               "Execution ID", jobContext.JobInstanceId),
                                            errors: null,
                                            messageArgs: new object[] { jobContext.Name });
    }

    /// <summary>
    /// Writes one stop event per run, picked by the result: the error entry when the result is
    /// failure or fatalError is set, another entry for success, and a third for any other result. A
    /// null context writes nothing.
    /// </summary>
    public async Task LogJobStopAsync(IJobContext jobContext, IJobExecutionResult jobResult, Exception? fatalError = null)
    {
        if (jobContext == null)
            return;

        // The path is built the same way as in LogJobStartAsync, so the start and stop events of
        // one run share the same path.
        var executionPath = new ExecutionPath(jobContext.JobInstance.executionPath, jobContext.JobInstanceId);
        // The duration runs from the run record's creation time to now, not from the start event.
        // A record created 45 seconds before this call gives a TimeSpan of 45 seconds.
        var totalDuration = DateTime.UtcNow - jobContext.JobInstance.createdDateTime;

        // The fatalError test makes an exception take priority over the result, so a run reported
        // as success that also passes fatalError still writes the error entry.
        if (jobResult.ExecutionResult == Schema.Contracts.Models.Jobs.executionResult.failure || fatalError != null)
        {
            // The errors come from fatalError converted to execution errors when an exception was
            // passed, and otherwise from the errors stored on the run record.
            await messageLogger.LogMessageAsync(executionPath.Path,
                                                jobContext.JobInstance,
                                                host: null,
                                            target: jobContext.TargetObject,
                                                eventId: EventLogId.AlertingRuleCompletedWithErrors,
                                                parameters: MessageParams.Build("Alerting Rule",
                                                                                   jobContext.Name,
                                                                                   "Alerting Rule ID", jobContext.JobId,
                                                                                   "Execution ID", jobContext.JobInstanceId,
                                                                                   "Duration", totalDuration),
                                                errors: fatalError?.ToExecutionErrors() ?? jobContext.JobInstance?.GetJobInstanceErrors(),
                                                messageArgs: new object[] { jobContext.Name });
        }
        else if (jobResult.ExecutionResult == Schema.Contracts.Models.Jobs.executionResult.success)
        {
            // The success entry passes no errors, even if the run record holds some.
            await messageLogger.LogMessageAsync(executionPath.Path,
                                                jobContext.JobInstance,
                                                host: null,
                                            target: jobContext.TargetObject,
                                                eventId: EventLogId.AlertingRuleCompletedSuccessfully,
                                                parameters: MessageParams.Build("Alerting Rule",
                                                                                   jobContext.Name,
                                                                                   "Alerting Rule ID", jobContext.JobId,
                                                                                   "Execution ID", jobContext.JobInstanceId,
                                                                                   "Duration", totalDuration),
                                                errors: null,
                                                messageArgs: new object[] { jobContext.Name });
        }
        else
        {
            // Results other than error and success get an entry with the duration and the errors
            // stored on the run record, as a run that finished with warnings.
            await messageLogger.LogMessageAsync(executionPath.Path,
                                                jobContext.JobInstance,
                                                host: null,
                                            target: jobContext.TargetObject,
                                                eventId: EventLogId.AlertingRuleCompletedWithWarnings,
                                                parameters: MessageParams.Build("Alerting Rule",
                                                                                   jobContext.Name,
                                                                                   "Alerting Rule ID", jobContext.JobId,
                                                                                   "Execution ID", jobContext.JobInstanceId,
                                                                                   "Duration", totalDuration),
                                                errors: jobContext.JobInstance?.GetJobInstanceErrors(),
                                            messageArgs: new object[] { jobContext.Name });
        }
    }
}

/*
 * Writes the start and stop event messages for job executions through the message logger, all
 * under an execution path built from the instance's path and id. At start, a first execution logs
 * a job-started event, and a continuous job also logs a cycle-started event, so both appear on a
 * continuous job's first run. At stop, a continuous job that did not fail logs a cycle-completed
 * event. A final completion event follows only when the job is not continuous or its result is not
 * reusable, and it is chosen by outcome: errors, warnings or success.
 */
using System;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

using log4net;

namespace Cyverex.ServiceManager.Jobs
{
    public class DefaultJobMessages : IJobMessages
    {
        private readonly ILog logger;
        private readonly IMessageLogger messageLogger;

        public DefaultJobMessages(ILog logger, IMessageLogger messageLogger)
        {
            this.logger = logger;
            this.messageLogger = messageLogger;
        }

        /// <inheritdoc />
        public async System.Threading.Tasks.Task LogJobStartAsync(IJobContext jobContext)
        {
            // A null context produces no messages at all.
            if (jobContext == null) return;

            // Messages are filed under the instance's execution path extended with its instance
            // id.
            var executionPath = new ExecutionPath(jobContext.JobInstance.executionPath, jobContext.JobInstanceId);

            // Only when executionCount is exactly 1; any other count logs no job-started event.
            if (jobContext.JobInstance.executionCount == 1)
            {
                await messageLogger.LogMessageAsync(
                    executionPath.Path,
                    jobContext.JobInstance,
                    null,
                    jobContext.TargetObject,
                    EventLogId.JobStarted,
                    MessageParams.Build(
                        "Job", jobContext.Name,
                        "Job ID", jobContext.JobId,
                        "Execution ID", jobContext.JobInstanceId),
                    null,
                    jobContext.Name);
            }

            if (jobContext.IsContinuous)
            {
                await messageLogger.LogMessageAsync(
                    executionPath.Path,
                    jobContext.JobInstance,
                    null,
                    jobContext.TargetObject,
                    EventLogId.JobContiniousCycleStarted,
                    MessageParams.Build(
                        "Job", jobContext.Name,
                        "Job ID", jobContext.JobId,
                        "Execution ID", jobContext.JobInstanceId),
                    null,
                    jobContext.Name);
            }
        }

        /// <inheritdoc />
        public async System.Threading.Tasks.Task LogJobStopAsync(IJobContext jobContext, IJobExecutionResult jobResult, System.Exception fatalError = null)
        {
            if (jobContext == null) return;

            var executionPath = new ExecutionPath(jobContext.JobInstance.executionPath, jobContext.JobInstanceId);

            // A failed cycle logs no cycle-completed event; it is reported only if the final
            // branch below also applies.
            if (jobContext.IsContinuous && jobResult.ExecutionResult != Schema.Contracts.Models.Jobs.executionResult.failure)
            {
                // Cycle messages use the instance's own duration, and statistics are reduced to
                // numbers and rendered as text.
                var stats = jobContext.JobInstance.GetJobInstanceStats(numbersOnly: true)?.ToText();
                await messageLogger.LogMessageAsync(
                    executionPath.Path,
                    jobContext.JobInstance,
                    null,
                    jobContext.TargetObject,
                    EventLogId.JobContiniousCycleCompleted,
                    MessageParams.Build(
                        "Job", jobContext.Name,
                        "Job ID", jobContext.JobId,
                        "Execution ID", jobContext.JobInstanceId,
                        "Duration", jobContext.JobInstance.duration,
                        "Execution statistics", stats),
                    null,
                    jobContext.Name);
            }

            // For a continuous job this runs only when the result is not reusable, so a continuous
            // job that succeeds but is not reusable logs both a cycle-completed and a final event.
            if (!jobContext.IsContinuous || !jobResult.IsReusable)
            {
                // The final duration is wall-clock time since the instance was created: created at
                // 10:00:00 and stopped at 10:05:30 gives 5 minutes 30 seconds, which can exceed a
                // single cycle's duration.
                var duration = DateTime.UtcNow - jobContext.JobInstance.createdDateTime;
                var stats = jobContext.JobInstance.GetJobInstanceStats(numbersOnly: true).ToText();
                // A fatal error forces the error event even when the result itself is a success or
                // warning; the attached errors come from the exception when there is one,
                // otherwise from the instance's recorded errors.
                if (jobResult.ExecutionResult == Schema.Contracts.Models.Jobs.executionResult.failure
                    || fatalError != null)
                {
                    await messageLogger.LogMessageAsync(
                        executionPath.Path,
                        jobContext.JobInstance,
                        null,
                        jobContext.TargetObject,
                        EventLogId.JobCompletedWithErrors,
                        MessageParams.Build(
                            "Job", jobContext.Name,
                            "Job ID", jobContext.JobId,
                            "Execution ID", jobContext.JobInstanceId,
                            "Duration", duration,
                            "Execution statistics", stats),
                        fatalError?.ToExecutionErrors() ?? jobContext.JobInstance?.GetJobInstanceErrors(),
                        jobContext.Name);
                }
                else if (jobResult.ExecutionResult == Schema.Contracts.Models.Jobs.executionResult.warning)
                {
                    // Warnings attach the instance's recorded errors, since fatalError is null on
                    // this path.
                    await messageLogger.LogMessageAsync(
                        executionPath.Path,
                        jobContext.JobInstance,
                        null,
                        jobContext.TargetObject,
                        EventLogId.JobCompletedWithWarnings,
                        MessageParams.Build(
                            "Job", jobContext.Name,
                            "Job ID", jobContext.JobId,
                            "Execution ID", jobContext.JobInstanceId,
                            "Duration", duration,
                            "Execution statistics", stats),
                        fatalError?.ToExecutionErrors() ?? jobContext.JobInstance?.GetJobInstanceErrors(),
                        jobContext.Name);
                }
                else
                {
                    // Success events carry no error list.
                    await messageLogger.LogMessageAsync(
                        executionPath.Path,
                        jobContext.JobInstance,
                        null,
                        jobContext.TargetObject,
                        EventLogId.JobCompletedSuccessfully,
                        MessageParams.Build(
                            "Job", jobContext.Name,
                            "Job ID", jobContext.JobId,
                            "Execution ID", jobContext.JobInstanceId,
                            "Duration", duration,
                            "Execution statistics", stats),
                        null,
                        jobContext.Name);
                }
            }
        }
    }
}

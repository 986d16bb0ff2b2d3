/*
 * Implements the job traits for graph jobs by forwarding almost every query and state change to an
 * IJobTraitsImpl over the job, jobRecord and actionRecord types. Only a few members do their own
 * work: the fixed type identifiers, the message helper built in the constructor, the constant
 * no-reload answer for variables, and instance creation. Instance creation builds a new running
 * jobRecord from the stored rule and the run parameters, then hands it to the implementation.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using MoreLinq;

namespace Cyverex.ServiceManager.Jobs
{
    public class DefaultJobTraits : IJobTraits
    {
        private readonly log4net.ILog logger;
        /// <summary>
        /// The backing implementation supplies the root paths and does all storage work. The
        /// forwarding methods here pass their arguments to it unchanged.
        /// </summary>
        private readonly IJobTraitsImpl<job, jobRecord, actionRecord> traitsImpl;

        public DefaultJobTraits(
            log4net.ILog logger,
            IMessageLogger messageLogger,
            IJobTraitsImpl<job, jobRecord, actionRecord> traitsImpl)
        {
            this.traitsImpl = traitsImpl;
            this.logger = logger;
            // Messages is built once here from both loggers and exposed through the read-only
            // property.
            Messages = new DefaultJobMessages(logger, messageLogger);
        }

        /// <summary>
        /// Name is always an empty string.
        /// </summary>
        public string Name => string.Empty;

        /// <summary>
        /// The three type identifiers are constants here, while the root paths below come from the
        /// backing implementation.
        /// </summary>
        public string JobType => "cyverex.graph.job";

        public string InstanceType => "cyverex.graph.jobRecord";

        public string ActionType => "cyverex.graph.actionRecord";

        public string RuleRootPath => traitsImpl.RuleRootPath;

        public string ExecutionRecordRootPath => traitsImpl.ExecutionRecordRootPath;

        public string ActionRootPath => traitsImpl.ActionRootPath;

        public IJobMessages Messages { get; }

        public Task<IEnumerable<rule>> GetRulesAsync(params executionState[] states)
        {
            return traitsImpl.GetRulesAsync(states);
        }

        public Task<IEnumerable<string>> GetServantRulesAsync(string id)
        {
            return traitsImpl.GetServantRulesAsync(id);
        }

        public Task<rule> GetRuleAsync(string id, params string[] props)
        {
            return traitsImpl.GetRuleAsync(id, props);
        }

        public Task<bool> DeleteAsync(string id)
        {
            return traitsImpl.DeleteAsync(id);
        }

        public Task UpdateJobAsync(string id,
            string lastInstanceId,
            DateTime? lastStartTime,
            DateTime? lastCompletionTime,
            executionState? executionState,
            executionResult? executionResult)
        {
            return traitsImpl.UpdateJobAsync(id,
                lastInstanceId,
                lastStartTime,
                lastCompletionTime,
                executionState,
                executionResult);
        }

        public Task<IEnumerable<string>> GetScheduledAsync()
        {
            return traitsImpl.GetScheduledAsync();
        }

        public Task<IEnumerable<RunningJob>> GetRunningInstancesAsync()
        {
            return traitsImpl.GetRunningInstancesAsync();
        }

        /// <summary>
        /// The count and the states select which past runs of the job are returned, and both go
        /// straight to the implementation.
        /// </summary>
        public Task<IEnumerable<executionRecord>> GetLastRunsAsync(string id, int count, params executionState[] states)
        {
            return traitsImpl.GetLastRunsAsync(id, count, states);
        }

        public Task<executionRecord> GetLastRunAsync(string id, bool includeActions)
        {
            return traitsImpl.GetLastRunAsync(id, includeActions);
        }

        public Task<executionRecord> GetInstanceAsync(string id)
        {
            return traitsImpl.GetInstanceAsync(id);
        }

        public async Task<executionRecord> CreateInstanceAsync(string jobId,
            string nativeJobId,
            ruleRunMode mode,
            JobRunParams runParams)
        {
            // Only the rule's id, description, name and object type are requested, because these
            // are the only fields used to fill the new record.
            var job = await traitsImpl.GetRuleAsync(jobId, new[] { "id", "description", "name", "objectType" });
            // Without run parameters the execution path is built from null. Its Path and Depth are
            // copied into the record.
            var path = new ExecutionPath(runParams?.ExecutionPath);
            // The record starts as running with no result yet, an execution count of 1 and a UTC
            // start time. The instance name falls back to the rule's name when no instance name is
            // given.
            var jobInstance = new jobRecord
            {
                id = runParams?.InstanceId,
                name = runParams?.InstanceName ?? job.GetName(),
                description = job.Get<string>("description"),
                sourceRuleObjectType = job.GetObjectType(),
                executionState = executionState.running,
                executionResult = executionResult.none,
                executionPath = path.Path,
                executionDepth = path.Depth,
                startedDateTime = DateTime.UtcNow,
                originalId = nativeJobId,
                sourceRuleId = job.GetId(),
                runMode = mode,
                executionCount = 1,
                parameters = runParams?.Args as ruleParameters
            };

            // Verification runs wrap the name already chosen above in the Job_Verify format
            // resource, so a rule named Backup appears with Backup inserted into that text.
            if (mode == ruleRunMode.verification)
                jobInstance.name = string.Format(Resources.Messages.Job_Verify, jobInstance.name);

            var result = await traitsImpl.CreateInstanceAsync(jobId, jobInstance);
            // The log reads the id and name from the returned record, since the id set above may
            // be null.
            logger.Debug($"Job instance has been created. Id: {result.id}. Native job Id: {jobInstance.originalId} Job config: {jobId} Name: {result.name}");
            return result;
        }

        public Task<RuleExecutionRecords> ResetInstanceAsync(RuleExecutionRecords lastRun, 
            ruleRunMode mode,
            string nativeJobId)
        {
            return traitsImpl.ResetInstanceAsync(lastRun, mode, nativeJobId);
        }

        public Task<executionRecord> CompleteInstanceAsync(rule rule,
            executionRecord jobInstance,
            executionResult executionResult,
            actionResult[] actionResults,
            bool idleRun,
            bool silent)
        {
            // The completion is logged at info level before the call is delegated, so it is logged
            // even if the implementation then throws.
            logger.Info($"Completing job instance {jobInstance.id} Result: {executionResult} Idle run: {idleRun}");
            return traitsImpl.CompleteInstanceAsync(rule, jobInstance, executionResult, actionResults, idleRun, silent);
        }

        public Task<bool> CancelInstanceAsync(string instanceId, bool updateJob, Exception error = null)
        {
            return traitsImpl.CancelInstanceAsync(instanceId, updateJob, error);
        }

        public Task<bool> ShouldReloadVariablesAsync(string instanceId, string actionId)
        {
            // Variables are never reloaded here: the answer is false for every instance and
            // action, and the backing implementation is not consulted.
            return Task.FromResult(false);
        }

        public Task<IEnumerable<actionRecord>> CreateActionsAsync(string instanceId, ruleRunMode mode, JobRunParams jobRunParams, actionConfig[] actionConfigs)
        {
            return traitsImpl.CreateActionsAsync(instanceId, mode, jobRunParams, actionConfigs);
        }

        public Task<DateTime> SetActionRunningAsync(string instanceId, string actionId)
        {
            return traitsImpl.SetActionRunningAsync(instanceId, actionId);
        }

        public Task CompleteActionAsync(string instanceId,
            string actionId,
            executionResult result,
            actionResult actionResult,
            performanceCounterData[] performanceCounters)
        {
            return traitsImpl.CompleteActionAsync(instanceId, actionId, result, actionResult, performanceCounters);
        }

        public Task SkipActionAsync(string instanceId, string actionId, actionResult actionResult)
        {
            return traitsImpl.SkipActionAsync(instanceId, actionId, actionResult);
        }
    }
}

/*
 * Type-specific storage access for one kind of job. It names the rule, instance and action types
 * and their root paths, and exposes the job's message logger. Its async calls read rules,
 * schedules and past or running instances. Further calls create, reset, cancel and complete
 * instances, and create, start, complete or skip the actions of an instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobTraits
    {
        string Name { get; }

        string JobType { get; }

        string InstanceType { get; }

        string ActionType { get; }

        string RuleRootPath { get; }

        string ExecutionRecordRootPath { get; }

        string ActionRootPath { get; }

        IJobMessages Messages { get; }

        /// <summary>
        /// Passing no states gives an empty params array; which rules that returns is up to the
        /// implementer.
        /// </summary>
        Task<IEnumerable<rule>> GetRulesAsync(params executionState[] states);

        Task<IEnumerable<string>> GetServantRulesAsync(string id);

        Task<bool> DeleteAsync(string id);

        Task<rule> GetRuleAsync(string id, params string[] props);

        /// <summary>
        /// All four last-run values are nullable, so a caller can pass null for any field it has no
        /// value for.
        /// </summary>
        Task UpdateJobAsync(string id, string instanceId, DateTime? lastStartTime, DateTime? lastCompletionTime, executionState? executionState, executionResult? executionResult);

        Task<IEnumerable<string>> GetScheduledAsync();

        Task<IEnumerable<executionRecord>> GetLastRunsAsync(string id, int count, params executionState[] states);

        Task<executionRecord> GetLastRunAsync(string id, bool includeActions);

        Task<executionRecord> GetInstanceAsync(string id);

        Task<executionRecord> CreateInstanceAsync(string jobId, string nativeJobId, ruleRunMode mode, JobRunParams runParams);

        Task<RuleExecutionRecords> ResetInstanceAsync(RuleExecutionRecords lastRun, ruleRunMode mode, string nativeJobId);

        /// <summary>
        /// The updateJob flag asks for the owning job to be updated as well. The optional error
        /// carries the cause, and the bool reports the outcome.
        /// </summary>
        Task<bool> CancelInstanceAsync(string instanceId, bool updateJob, Exception error = null);

        /// <summary>
        /// idleRun and silent are passed along with the final result and the array of action
        /// results gathered for the instance.
        /// </summary>
        Task<executionRecord> CompleteInstanceAsync(
            rule rule,
            executionRecord jobInstance,
            executionResult executionResult,
            actionResult[] actionResults,
            bool idleRun,
            bool silent);

        Task<IEnumerable<RunningJob>> GetRunningInstancesAsync();

        Task<IEnumerable<actionRecord>> CreateActionsAsync(
            string instanceId,
            ruleRunMode mode,
            JobRunParams jobRunParams,
            actionConfig[] actionConfigs);

        Task<DateTime> SetActionRunningAsync(string instanceId, string actionId);

        /// <summary>
        /// Each action is addressed by both its instance id and its action id, together with its
        /// result and performance counters.
        /// </summary>
        Task CompleteActionAsync(string instanceId, string actionId, executionResult result, actionResult actionResult,
            performanceCounterData[] performanceCounters);

        Task SkipActionAsync(string instanceId, string actionId, actionResult actionResult);

        /// <summary>
        /// IJobTraitsImpl has no matching member.
        /// </summary>
        Task<bool> ShouldReloadVariablesAsync(string instanceId, string actionId);
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobTraitsImpl<J, I, A>
        where J : rule, new()
        where I : ruleExecutionRecord, new()
        where A : actionRecord, new()
    {
        string RuleRootPath { get; }

        string ExecutionRecordRootPath { get; }

        string ActionRootPath { get; }

        /// <summary>
        /// props is an optional array defaulting to null rather than a params array, so a call with
        /// only an id passes null.
        /// </summary>
        Task<rule> GetRuleAsync(string id, string[] props = null);

        Task<IEnumerable<rule>> GetRulesAsync(params executionState[] states);

        Task<IEnumerable<string>> GetServantRulesAsync(string id);

        Task<bool> DeleteAsync(string id);

        Task UpdateJobAsync(string id, string lastInstanceId, DateTime? lastStartTime, DateTime? lastCompletionTime, executionState? executionState, executionResult? executionResult);

        Task<IEnumerable<string>> GetScheduledAsync();

        Task<IEnumerable<executionRecord>> GetLastRunsAsync(string id, int count, params executionState[] states);

        Task<executionRecord> GetLastRunAsync(string jobId, bool includeActions);

        Task<executionRecord> GetInstanceAsync(string recordId);

        Task<executionRecord> CreateInstanceAsync(string jobId, I jobInstance);

        Task<RuleExecutionRecords> ResetInstanceAsync(RuleExecutionRecords lastRun, ruleRunMode mode, string nativeJobId);

        Task<bool> CancelInstanceAsync(string instanceId, bool updateJob, Exception error = null);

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

        Task CompleteActionAsync(string instanceId, string actionId, executionResult result, actionResult actionResult,
            performanceCounterData[] performanceCounters);

        Task SkipActionAsync(string instanceId, string actionId, actionResult actionResult);
    }
}

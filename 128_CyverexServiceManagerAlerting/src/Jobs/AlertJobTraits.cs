/*
 * Presents alert rules to the job engine by implementing IJobTraits over a typed implementation
 * for alertRule, alertingRecord and actionRecord. Most members forward straight to that
 * implementation, which owns the storage paths and persistence. The class itself fixes the three
 * type names, supplies the message writer and answers a few queries with constant results.
 * Creating a run loads the rule, fills a new alerting record and hands it to the implementation to
 * store. Completion logs the result before passing through.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting.Jobs;

public class AlertJobTraits : IJobTraits
{
    private readonly ILog logger;
    /// <summary>
    /// Typed store for alert rules, their run records and their action records; every rule, run and
    /// action member below ends here except those that return constant answers.
    /// </summary>
    private readonly IJobTraitsImpl<alertRule, alertingRecord, actionRecord> traitsImpl;

    public AlertJobTraits(ILog logger, IJobTraitsImpl<alertRule, alertingRecord, actionRecord> traitsImpl, IMessageLogger messageLogger)
    {
        #region Args

        this.logger = logger;
        this.traitsImpl = traitsImpl;
        // The message writer is created once per traits object and exposed through Messages;
        // callers never supply their own.
        Messages = new AlertRuleMessages(logger, messageLogger);

        #endregion
    }

    /// <summary>
    /// Name and JobType return the same alert-rule type constant.
    /// </summary>
    public string Name => JobType;
    public string JobType => Schema.Contracts.Constants.TypeNames.AlertRule;
    public string InstanceType => Schema.Contracts.Constants.TypeNames.AlertingRecord;
    public string ActionType => Schema.Contracts.Constants.TypeNames.ActionRecord;
    public IJobMessages Messages { get; }
    public string RuleRootPath => traitsImpl.RuleRootPath;
    public string ExecutionRecordRootPath => traitsImpl.ExecutionRecordRootPath;
    public string ActionRootPath => traitsImpl.ActionRootPath;
    public Task<rule> GetRuleAsync(string id, params string[] props) => traitsImpl.GetRuleAsync(id, props);
    public Task<IEnumerable<rule>> GetRulesAsync(params executionState[] states) => traitsImpl.GetRulesAsync(states);
    /// <summary>
    /// Alert rules report no servant rules: the result is always an empty sequence, whatever id is
    /// passed.
    /// </summary>
    public Task<IEnumerable<string>> GetServantRulesAsync(string id) => Task.FromResult(Enumerable.Empty<string>());
    public Task<bool> DeleteAsync(string id) => traitsImpl.DeleteAsync(id);
    public Task UpdateJobAsync(string id, string lastInstanceId, DateTime? lastStartTime, DateTime? lastCompletionTime, executionState? executionState, executionResult? executionResult) => traitsImpl.UpdateJobAsync(id, lastInstanceId, lastStartTime, lastCompletionTime, executionState, executionResult);
    /// <summary>
    /// No scheduled ids are reported; an empty sequence is returned without touching storage.
    /// </summary>
    public Task<IEnumerable<string>> GetScheduledAsync() => Task.FromResult(Array.Empty<string>().AsEnumerable());
    public Task<IEnumerable<RunningJob>> GetRunningInstancesAsync() => traitsImpl.GetRunningInstancesAsync();
    public Task<IEnumerable<executionRecord>> GetLastRunsAsync(string id, int count, params executionState[] states) => traitsImpl.GetLastRunsAsync(id, count, states);
    public Task<executionRecord?> GetLastRunAsync(string id, bool includeActions) => traitsImpl.GetLastRunAsync(id, includeActions);
    public Task<executionRecord?> GetInstanceAsync(string id) => traitsImpl.GetInstanceAsync(id);
    /// <summary>
    /// Builds the record for a new run from the stored rule and the optional run parameters, then
    /// lets the implementation persist it. With null runParams the id is null and the name falls
    /// back to the rule name. The run starts as running with result none, a count of 1 and the
    /// current UTC start time.
    /// </summary>
    public async Task<executionRecord> CreateInstanceAsync(string jobId, string nativeJobId, ruleRunMode mode, JobRunParams runParams)
    {
        var rule = await traitsImpl.GetRuleAsync(jobId, null);

        // runParams may be null, so the constructor can receive a null path; the record takes its
        // depth and path from the result.
        var executionPath = new ExecutionPath(runParams?.ExecutionPath);

        var instance = new alertingRecord
        {
            id = runParams?.InstanceId,
            name = runParams?.InstanceName ?? rule.name,
            sourceRuleObjectType = rule.GetObjectType(),
            executionState = executionState.running,
            executionResult = executionResult.none,
            startedDateTime = DateTime.UtcNow,
            originalId = nativeJobId,

            sourceRuleId = jobId,
            executionCount = 1,
            executionDepth = executionPath.Depth,
            executionPath = executionPath.Path,
            runMode = mode
        };

        // Verification runs get a name built from the Job_Verify format string, with the plain run
        // name as its first argument.
        if (mode == ruleRunMode.verification)
            instance.name = string.Format(Resources.Messages.Job_Verify, instance.name);

        // The record returned here, not the local one, is what callers receive and what the debug
        // line reports.
        var jobInstance = await traitsImpl.CreateInstanceAsync(jobId, instance);

        logger.Debug($"Rule instance has been created. Id: {jobInstance.GetId()}. Native Id: {nativeJobId} Rule Id: {rule.GetId()} Name: {rule.GetName()}");

        return jobInstance;
    }

    /// <summary>
    /// Starts a fresh set of records that carries over only ActionConfigs; every other field keeps
    /// its default, and runMode and nativeJobId do not affect the result.
    /// </summary>
    public Task<RuleExecutionRecords> ResetInstanceAsync(RuleExecutionRecords executionRecords, ruleRunMode runMode, string nativeJobId) => Task.FromResult(new RuleExecutionRecords
    {
        ActionConfigs = executionRecords.ActionConfigs
    });

    /// <summary>
    /// Logs the result, then forwards; the idle-run flag passed on is always false, whatever
    /// idleRun holds.
    /// </summary>
    public Task<executionRecord> CompleteInstanceAsync(rule rule, executionRecord jobInstance, executionResult executionResult, actionResult[] actionResults, bool idleRun, bool silent)
    {
        logger.Info($"Completing alert instance {jobInstance.id} Result: {executionResult}");
        return traitsImpl.CompleteInstanceAsync(rule, jobInstance, executionResult, actionResults, false, silent);
    }

    public Task<bool> CancelInstanceAsync(string instanceId, bool updateJob, Exception? error = null) => traitsImpl.CancelInstanceAsync(instanceId, updateJob, error);
    /// <summary>
    /// Always answers true, regardless of the instance or the action asked about.
    /// </summary>
    public Task<bool> ShouldReloadVariablesAsync(string instanceId, string actionId) => Task.FromResult(true);
    public Task<IEnumerable<actionRecord>> CreateActionsAsync(string instanceId, ruleRunMode mode, JobRunParams jobRunParams, actionConfig[] actionConfigs) => traitsImpl.CreateActionsAsync(instanceId, mode, jobRunParams, actionConfigs);
    public Task<DateTime> SetActionRunningAsync(string instanceId, string actionId) => traitsImpl.SetActionRunningAsync(instanceId, actionId);
    public Task CompleteActionAsync(string instanceId, string actionId, executionResult result, actionResult actionResult, Schema.Contracts.Models.Statistics.performanceCounterData[] performanceCounters) => traitsImpl.CompleteActionAsync(instanceId, actionId, result, actionResult, performanceCounters);
    public Task SkipActionAsync(string instanceId, string actionId, actionResult actionResult) => traitsImpl.SkipActionAsync(instanceId, actionId, actionResult);
}

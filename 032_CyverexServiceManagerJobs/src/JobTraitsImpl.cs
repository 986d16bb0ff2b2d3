using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using log4net;
using EnsureThat;
using MoreLinq.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    /// Helper calls to work with jobs and job instances.
    /// </summary>
    public class JobTraitsImpl<J, I, A> : IJobTraitsImpl<J, I, A>
        where J : rule, new()
        where I : ruleExecutionRecord, new()
        where A : actionRecord, new()
    {
        /// <summary>
        /// Root collection paths: the first path the schema reports for each entity type, fixed at
        /// construction and used as the base of every request path.
        /// </summary>
        protected string jobPath;
        protected string instancePath;
        protected string actionPath;

        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IAnnotationService annotationService;
        /// <summary>
        /// Entity type of A; used to work out which action properties load by default.
        /// </summary>
        private readonly IEdmEntityType actionType;

        /// <summary>
        /// Entity type of J; its full type name is the fallback object type for statistics calls.
        /// </summary>
        private readonly IEdmEntityType ruleType;
        private readonly IEdmEntityType instanceType;
        private readonly IRequestService requestService;
        private readonly IJobExecStatsService jobExecStatsService;

        /// <summary>
        /// Lazily filled caches of non-heavy property names; they stay null until the first
        /// GetActionAttrs or GetInstanceAttrs call.
        /// </summary>
        private string[] defaultActionLoadProps;
        private string[] defaultInstanceLoadProps;

        /// <summary>
        /// Resolves the EDM entity type and root path for each generic type, then validates the
        /// paths before it stores any dependency.
        /// </summary>
        public JobTraitsImpl(
            ILog logger,
            IRequestService requestService,
            IAnnotationService annotationService,
            IJobExecStatsService jobExecStatsService,
            ISchema schema)
        {
            // If GetEntityPaths returns null, the null-conditional leaves the path null, and the
            // checks below reject it.
            ruleType = schema.GetEdmType(typeof(J)) as IEdmEntityType;
            jobPath = schema.GetEntityPaths(ruleType)?.FirstPath;

            instanceType = schema.GetEdmType(typeof(I)) as IEdmEntityType;
            instancePath = schema.GetEntityPaths(instanceType)?.FirstPath;

            actionType = schema.GetEdmType(typeof(A)) as IEdmEntityType;
            actionPath = schema.GetEntityPaths(actionType)?.FirstPath;

            // Construction throws unless all three paths are non-empty, so every later
            // GraphPath.Build call has a usable root.
            EnsureArg.IsNotNullOrEmpty(jobPath);
            EnsureArg.IsNotNullOrEmpty(instancePath);
            EnsureArg.IsNotNullOrEmpty(actionPath);

            this.logger                 = logger;
            this.requestService         = requestService;
            this.schema                 = schema;
            this.annotationService      = annotationService;
            this.jobExecStatsService    = jobExecStatsService;
        }

        #region Props

        /// <summary>
        /// Read-only views of the root paths resolved in the constructor.
        /// </summary>
        public string RuleRootPath => jobPath;

        public string ExecutionRecordRootPath => instancePath;

        public string ActionRootPath => actionPath;

        #endregion

        #region Job

        public async Task<rule> GetRuleAsync(string id, string[] props = null)
        {
            // The cast to rule holds because J is constrained to derive from rule.
            return (rule) await requestService.GetAsync<J>(GraphPath.Build(jobPath,id), props);
        }

        /// <summary>
        /// Gets enumerable of rules by execution state.
        /// </summary>
        public async Task<IEnumerable<rule>> GetRulesAsync(params executionState[] states)
        {
            // A null filter means no FilterOption is passed, so every rule is returned.
            string filter = null;

            if (states?.Any() == true)
            {
                // The states are OR-ed into one OData filter; for example, running and idle give
                // "executionState eq 'running' or executionState eq 'idle'".
                filter = string.Join(
                    " or ",
                    states.Select(a => $"{nameof(executionRecord.executionState)} eq '{a}'"));
            }

            var jobRules = await requestService.SearchAllAsync<J>(jobPath, null, filter != null ? new[] { new FilterOption(filter) } : null);

            return jobRules;
        }

        /// <summary>
        /// Gets other job rules that have given job ID as masterJobId.
        /// </summary>
        public async Task<IEnumerable<string>> GetServantRulesAsync(string id)
        {
            // An id for which IsEmpty() is true returns an empty sequence without a request.
            if (id.IsEmpty())
                return Enumerable.Empty<string>();

            // Only enabled rules match. Single quotes in the id are doubled to escape the OData
            // string literal, so a'b is sent as 'a''b'.
            IEnumerable<J> jobRules = await requestService.SearchAllAsync<J>(
                jobPath,
                null,
                new[]
                {
                    new FilterOption($"{nameof(job.masterJobId)} eq '{id.Replace("'", "''")}' and {nameof(rule.disabled)} eq false"),
                });


            // Projects each matching rule to its id and materializes the result as an array.
            return jobRules.Select(a => a.GetId()).ToArray();
        }

        public async Task<bool> DeleteAsync(string id)
        {
            // Any failure from the delete request is logged as a warning and reported as false
            // rather than thrown.
            try
            {
                logger.Info("Deleting job " + id);
                await requestService.DeleteAsync(GraphPath.Build(jobPath, id));
                return true;
            }
            catch (Exception er)
            {
                logger.Warn("Failed to delete job " + id, er);
            }

            return false;
        }

        public async Task UpdateJobAsync(
            string id, 
            string lastInstanceId,
            DateTime? lastStartTime, 
            DateTime? lastCompletionTime,
            executionState? executionState,
            executionResult? result)
        {
            // Each field is set only when its argument has a value, so the patch carries only what
            // the caller supplied; an empty lastInstanceId counts as absent.
            var jobPatch = new GraphObject();

            if (!string.IsNullOrEmpty(lastInstanceId))
            {
                jobPatch.Set("lastInstanceId", lastInstanceId);
            }

            if (lastStartTime.HasValue)
            {
                jobPatch.Set("lastRunDateTime", lastStartTime.Value);
            }

            if (lastCompletionTime.HasValue)
            {
                jobPatch.Set("lastCompletionDateTime", lastCompletionTime.Value);
            }
  
            if (executionState.HasValue)
            {
                jobPatch.Set("executionState", executionState.Value);
            }

            if (result.HasValue)
            {
                jobPatch.Set("lastExecutionResult", result.Value);

                // Statistics are fetched and attached only for a real outcome;
                // executionResult.none updates lastExecutionResult alone.
                if (result != executionResult.none)
                {

                    var stats = await jobExecStatsService.GetStatsAsync(id, ruleType.FullTypeName());
                    jobPatch.Set("executionStats", stats);
                }
            }

            // The patch is sent after any statistics are added, so they go in the same request.
            await requestService.UpdateNoResponseAsync(GraphPath.Build(jobPath, id), jobPatch, patch: true);
        }

        /// <summary>
        /// Gets scheduled job ids.
        /// </summary>
        public async Task<IEnumerable<string>> GetScheduledAsync()
        {
            // Matches enabled rules that have a schedule set; only the id property is requested.
            string filter = $"{nameof(rule.disabled)} eq false and {nameof(scheduledRule.schedule)} ne null";

            var jobs = await requestService.SearchAllAsync(
                jobPath,
                new[] { nameof(rule.id) },
                new[] { new FilterOption(filter) },
                ExecutionFlow.BypassFirewall);

            // Returns just the ids, materialized into a list.
            return jobs.Select(a => a.GetId()).ToList();
        }

        #endregion

        #region Job running instances.

        /// <summary>
        /// Gets (JobID, InstanceID, NativeID) tuples of running jobs.
        /// </summary>
        public async Task<IEnumerable<RunningJob>> GetRunningInstancesAsync()
        {
            // Records are ordered by start time and filtered to the running state.
            var options = new QueryOption[]
            {
                // Latest first.
                new OrderOption(nameof(ruleExecutionRecord.startedDateTime), false),

                // Take only if running (=1 in enum)
                new FilterOption($"{nameof(rule.executionState)} eq '{executionState.running}'"),
            };

            // Loads only the record id, the source rule id and the original id, which are the
            // three values RunningJob needs.
            var instances = await requestService.SearchAllAsync(
                instancePath,
                new [] { nameof(entity.id), nameof(ruleExecutionRecord.sourceRuleId), nameof(entity.originalId) },
                options,
                ExecutionFlow.BypassFirewall);

            // JobId falls back to null when sourceRuleId is missing from the record.
            return instances.Select(a => new RunningJob()
            {
                InstanceId  = a.GetId(),
                NativeId    = a.GetOriginalId(),
                JobId       = a.Get<string>(nameof(ruleExecutionRecord.sourceRuleId),null),
            }).ToList();
        }

        /// <summary>
        /// Gets last N job runs.
        /// </summary>
        public async Task<IEnumerable<executionRecord>> GetLastRunsAsync(string id, int count, params executionState[] states)
        {
            // Builds the same OR-ed state filter as GetRulesAsync, then takes the newest count
            // records of the rule's history.
            string filter = null;

            if (states?.Any() == true)
            {
                filter = string.Join(
                    " or ",
                    states.Select(a => $"{nameof(executionRecord.executionState)} eq '{a}'"));
            }

            return await GetHistoryAsync(id, count, filter, false);
        }

        /// <summary>
        /// Gets the last job run.
        /// </summary>
        /// <param name="includeActions">Whether to include actions in rule executionHistory.</param>
        public async Task<executionRecord> GetLastRunAsync(string id, bool includeActions)
        {
            // Asks GetHistoryAsync for one record. Because history is ordered newest first, this
            // is the latest run, or null when the rule has none.
            return (await GetHistoryAsync(id, 1, null, includeActions)).FirstOrDefault();
        }

        /// <summary>
        /// Gets single rule execution history from the job.
        /// </summary>
        public async Task<executionRecord> GetInstanceAsync(string recordId)
        {
            var path = GraphPath.Build(instancePath, recordId);

            // Loads the record with the cached non-heavy property list and returns whatever
            // TryGetAsync yields.
            var result = await requestService.TryGetAsync<I>(path, GetInstanceAttrs());

            return result;
        }

        /// <summary>
        /// Creates rule execution record.
        /// </summary>
        public async Task<executionRecord> CreateInstanceAsync(string jobId, I jobInstance)
        {
            // POST /jobs/{id}/executionHistory
            var path = GraphPath.Build(jobPath, jobId, nameof(job.executionHistory));

            // The record is created in the rule's executionHistory collection; the service's
            // returned object is cast to executionRecord.
            return (executionRecord) await requestService.CreateAsync<I>(path, jobInstance);
        }

        /// <summary>
        /// Reuses an existing execution record for a rerun. Actions are reset first; on success the
        /// record is patched back to running and messages from the previous run are deleted. When
        /// the action reset returns null, the result holds only ActionConfigs and RuleRecord stays
        /// unset.
        /// </summary>
        public async Task<RuleExecutionRecords> ResetInstanceAsync(RuleExecutionRecords ruleRecords, ruleRunMode mode, string nativeJobId)
        {
            var ret = new RuleExecutionRecords()
            {
                ActionConfigs = ruleRecords.ActionConfigs,
            };

            // Actions are reset before the record, so an action mismatch leaves the record
            // untouched.
            ret.ActionRecords = await ResetActionsAsync(ruleRecords, mode);

            if (ret.ActionRecords == null)
                return ret;   // Likely has been locked.

            // Values of the previous run are read from the caller's copy; executionCount goes up
            // by one, for example from 3 to 4.
            var lastRun   = ruleRecords.RuleRecord;

            // Clearing stoppedDateTime and actionResults removes the previous outcome, and a fresh
            // start time marks the rerun.
            var reset = new I()
            {
                executionResult     = executionResult.none,
                executionState      = executionState.running,
                startedDateTime     = DateTime.UtcNow,
                stoppedDateTime     = null,
                executionCount      = lastRun.executionCount + 1,
                originalId          = nativeJobId,
                actionResults       = null,
                runMode             = mode,
            };

            // The patch uses the BypassFirewall flow, and the updated record is re-read and stored
            // in RuleRecord.
            ret.RuleRecord      = await UpdateInstanceAsync(lastRun.id, reset, ExecutionFlow.BypassFirewall);

            // Message cleanup needs both the previous execution path and start time to build its
            // filter; otherwise it is skipped.
            if (lastRun.fullExecutionPath.IsEmpty() == false && lastRun.startedDateTime != null)
            {
                // Delete messages related to such execution in case if reset. Find messages of
                // intertest similar by execution path, but older than new execution.
                try
                {
                    // TSQL: select id, createdDateTime, executionPath from emails where startswith(executionPath, '<exec-path>') and createdDateTime > '<date>'
                    var targetMessagesFlt = new FilterOption(
                        $"startswith(" +
                        $"{"executionPath"}, " +
                        $"'{lastRun.fullExecutionPath.Replace("'", "''")}') and " +
                        $"{"createdDateTime"} ge " +
                        $"{lastRun.startedDateTime.Value.ToString("O")}");

                    // Only message ids are loaded, since they are all the batch delete needs.
                    var tmsgs = (await requestService.SearchAllAsync(
                            GraphPath.Messages,
                            new[] { nameof(entity.id) },
                            new[] { targetMessagesFlt },
                            ExecutionFlow.BypassFirewall))
                        .Select(a => a.GetId())
                        .ToArray();

                    // The batch delete runs only when at least one message matched.
                    if (tmsgs.Any())
                    {
                        await requestService.BatchDeleteAsync(
                            GraphPath.Messages,
                            tmsgs.ToArray(),
                            ExecutionFlow.BypassFirewall);
                    }
                }
                catch (Exception er)
                {
                    // A cleanup failure is logged, and the reset record is still returned.
                    logger.Warn("Failed to delete JR messages", er);
                }
            }

            return ret;
        }

        /// <summary>
        /// Rewinds every action record of the previous run to a fresh attempt. It returns null when
        /// the stored actions no longer line up with the current action configs, and otherwise
        /// returns the reloaded records.
        /// </summary>
        private async Task<actionRecord[]> ResetActionsAsync(RuleExecutionRecords lastRun, ruleRunMode mode)
        {
            // https://<base>/api/v2.0/incidents/{einst_id}/actions
            var actionPath = GraphPath.Build(
                instancePath,
                lastRun.RuleRecord.id,
                nameof(ruleExecutionRecord.actions));

            // Ascending executionOrder makes action i line up with ActionConfigs[i] in the loop
            // below.
            var options = new QueryOption[]
            {
                new OrderOption(nameof(actionRecord.executionOrder), true), // Older before.
            };

            var properties = new[]
            {
                nameof(actionRecord.objectPath),
                nameof(actionRecord.executionCount),
                nameof(actionRecord.executionOrder)
            };

            // Only the object path, execution count and order are loaded for the rewind.
            var lastActions = (await requestService.SearchAllAsync<A>(actionPath, properties, options)).ToList();

            // This rule has changed its actions. Can't reset historical run. Return null.
            if (lastRun.ActionConfigs.Length != lastActions.Count)
                return null;

            // With two or more actions, an executionOrder of 0 on all of them means the order
            // cannot be trusted. A single action with order 0 is accepted.
            if (lastActions.Count > 1)
            {
                // Double check - null order - late actions not matching to the last order.
                if (lastActions.All(a => a.executionOrder == 0))
                    return null;
            }

            // Each action is patched at its own objectPath: the name is taken from the config at
            // the same index, state, result, times, errors and results are cleared, and the count
            // goes up by one.
            for (int i = 0; i < lastActions.Count; ++i)
            {
                var lastAction = lastActions[i];

                var newExecCount = new A()
                {
                    name                    = lastRun.ActionConfigs[i].name,
                    executionState          = executionState.none,
                    executionResult         = executionResult.none,
                    startedDateTime         = null,
                    stoppedDateTime         = null,
                    errors                  = null,
                    actionResult            = null,
                    preservedPerformanceCounters = null,
                    executionCount          = lastAction.executionCount + 1,
                    runMode                 = mode,
                };

                // The patches are awaited one after another, in execution order.
                await requestService.UpdateNoResponseAsync(
                    lastAction.objectPath,
                    newExecCount,
                    patch: true,
                    flow: ExecutionFlow.BypassFirewall);
            }

            // After the patches, the records are reloaded with the default non-heavy properties
            // and sorted by executionOrder in memory.
            var actions =  (await requestService.SearchAllAsync<A>(
                actionPath,
                GetActionAttrs()))
                .OrderBy(a => a.executionOrder)
                .ToArray();

            return actions;
        }

        /// <summary>
        /// Creates actions and their records.
        /// </summary>
        /// <param name="jobRunParams">Rule execution configuration.</param>
        public async Task<IEnumerable<actionRecord>> CreateActionsAsync(
            string instanceId,
            ruleRunMode mode,
            JobRunParams jobRunParams,
            actionConfig[] actionConfigs)
        {
            // The execution path is null when jobRunParams is null; ExecutionPath combines it with
            // the instance id. Every action in this call gets the same path and depth.
            string epath = jobRunParams?.ExecutionPath;

            var path = new ExecutionPath(epath, instanceId);

            var actionPath = GraphPath.Build(this.instancePath, instanceId, nameof(ruleExecutionRecord.actions));

            // executionOrder is post-incremented, so three configs get 0, 1 and 2 in config order.
            // ResetActionsAsync relies on this order.
            int executionOrder = 0;

            var createdActions = new List<A>(actionConfigs.Length);

            foreach (var action in actionConfigs)
            {
                var actionRecord = new A()
                {
                    executionState      = executionState.none,
                    executionResult     = executionResult.none,
                    name                = action.name,

                    // Action execution path in this instance
                    executionPath       = path.Path,
                    executionDepth      = path.Depth,

                    runMode             = mode,
                    executionCount      = 1,
                    executionOrder      = executionOrder++,
                };

                // created refers to the same object as actionRecord, not a copy.
                var created = actionRecord;

                // For verification runs, the name is wrapped in the Messages.Job_Verify format
                // string.
                if (jobRunParams?.Verification == true)
                    created.name = string.Format(Messages.Job_Verify, created.name);

                // Records are created one at a time in order; the list keeps the objects the
                // service returns.
                createdActions.Add(await requestService.CreateAsync<A>(actionPath, created));
            }

            return createdActions;
        }

        /// <summary>
        /// Sets single action as running.
        /// </summary>
        public async Task<DateTime> SetActionRunningAsync(string instanceId, string actionId)
        {
            // The start time is taken once, so the value sent and the value returned are the same.
            A startUpdate = new A()
            {
                startedDateTime = DateTime.UtcNow,
                executionState = executionState.running,
            };

            logger.Debug("JT: set action running " + actionId + " Instance: " + instanceId);
            await UpdateActionAsync(instanceId, actionId, startUpdate, ExecutionFlow.NoFlow);
            // startedDateTime was set above, so GetValueOrDefault returns that time.
            return startUpdate.startedDateTime.GetValueOrDefault();
        }

        /// <summary>
        /// Completes the action and sets the result.
        /// </summary>
        public async Task CompleteActionAsync(string instanceId, string actionId, executionResult result, actionResult actionResult, performanceCounterData[] performanceCounters)
        {
            // Completion sets the action back to idle with a stop time, the result, the action
            // result and the preserved counters.
            A update = new A()
            {
                executionResult = result,
                executionState = executionState.idle,
                stoppedDateTime = DateTime.UtcNow,
                actionResult = actionResult,
                preservedPerformanceCounters = performanceCounters,
            };
            logger.Debug($"JT: complete action {actionId} Instance: {instanceId} Result: {result} ");
            await UpdateActionAsync(instanceId, actionId, update, ExecutionFlow.NoFlow);
        }

        /// <summary>
        /// Sets action to skip (if rule not verfied for example).
        /// </summary>
        public async Task SkipActionAsync(string instanceId, string actionId, actionResult actionResult)
        {
            // When the caller passes no actionResult, a skipped, idle-run result carrying the
            // action id is stored instead.
            A update = new A
            {
                executionResult = executionResult.skipped,
                executionState  = executionState.idle,
                actionResult = actionResult ?? new commonActionResult
                {
                    id              = actionId,
                    executionResult = executionResult.skipped,
                    idleRun         = true,
                },
            };
            logger.Debug("JT: skip action " + actionId + " Instance: " + instanceId);
            await UpdateActionAsync(instanceId, actionId, update, ExecutionFlow.NoFlow);
        }

        /// <summary>
        /// Cancels a specific action by id from the instance.
        /// </summary>
        private Task CancelActionAsync(string instanceId, string actionId, actionResult actionResult = null)
        {
            // Marks the action cancelled and idle through the BypassFirewall flow; actionResult is
            // added to the patch only when given.
            A update = new A()
            {
                executionResult = executionResult.cancelled,
                executionState = executionState.idle,
            };

            if (actionResult != null)
            {
                update.actionResult = actionResult;
            }

            logger.Debug($"JT: cancelling action {actionId} Instance: {instanceId} Result: {actionResult}");

            return UpdateActionAsync(instanceId, actionId, update, ExecutionFlow.BypassFirewall);
        }

        /// <summary>
        /// Completes the rule execution record and reports its result.
        /// </summary>
        public async Task<executionRecord> CompleteInstanceAsync(
            rule rule, 
            executionRecord jobInstance,
            executionResult executionResult,
            actionResult[] actionResults,
            bool idleRun,
            bool silent)
        {
            // When not silent, the caller's record is merged into the patch first; the completion
            // fields set next override any merged values.
            var update = new I();

            if (!silent)
            {
                update.Merge(jobInstance, false);
            }

            update.executionState      = executionState.idle;
            update.stoppedDateTime     = DateTime.UtcNow;
            update.executionResult     = executionResult;
            update.actionResults       = actionResults;
            update.idleRun             = idleRun;

            // Silent completion uses the BypassFirewall flow, and otherwise NoFlow; the updated
            // record is re-read.
            var result = await UpdateInstanceAsync(
                    jobInstance.id,
                    update,
                    silent ? ExecutionFlow.BypassFirewall : ExecutionFlow.NoFlow);

            // The outcome is reported only when the re-read returned a record; the object type
            // falls back to the rule type name when the record has none.
            if (result != null)
            {
                // Report successful result update.
                await jobExecStatsService.ReportExecutionResultAsync(
                    result.sourceRuleId,
                    result.sourceRuleObjectType ?? ruleType.FullTypeName(),
                    executionResult);
            }

            return result;
        }

        /// <summary>
        /// Cancels running actions and completes the instance.
        /// </summary>
        /// <param name="updateJob">Whether to update the job with the instance outcome.</param>
        /// <param name="error">Error that caused the cancellation, if any.</param>
        public async Task<bool> CancelInstanceAsync(string instanceId, bool updateJob, Exception? error = null)
        {
            // Any exception in the sequence is logged, and the method returns false.
            try
            {
                // With no error: cancellation errors and a cancelled result. With an
                // OperationCanceledException: its errors and a cancelled result. With any other
                // exception: its errors and a failure result.
                var cancellationErrors  = error == null ? JobExtension.CreateCancellationError() : error.ToExecutionErrors();
                var result              = error == null || error is OperationCanceledException ? executionResult.cancelled : executionResult.failure;

                // Loads only the id, name, actionResult and executionState of each action.
                var actions = await GetActionsAsync(instanceId);
                var actionResults = new List<actionResult>();

                foreach (var action in actions)
                {
                    var actionResult = action.actionResult;

                    // If in progress, perhaps cancel
                    if (action.executionState == executionState.running)
                    {
                        // A running action with no result gets a new one carrying the cancellation
                        // errors. A running action that already has a result is cancelled and
                        // keeps it.
                        if (actionResult == null)
                        {
                            actionResult = new commonActionResult()
                            {
                                id              = action.id,
                                executionResult = result,
                                name            = action.name,
                                errors          = cancellationErrors
                            };

                            await CancelActionAsync(instanceId, action.id, actionResult);
                        }
                        else
                        {
                            await CancelActionAsync(instanceId, action.id);
                        }
                    }

                    // Results of all actions, running or not, are collected for the record.
                    if (actionResult != null)
                    {
                        actionResults.Add(actionResult);
                    }
                }

                // When no action produced a result, one result holding the errors is added, so the
                // record still shows why it stopped.
                if (actionResults.Any() == false)
                {
                    actionResults.Add(new commonActionResult()
                    {
                        errors = cancellationErrors
                    });
                }

                var update = new I()
                {
                    executionState      = executionState.idle,
                    executionResult     = result,
                    actionResults       = actionResults.ToArray(),
                    stoppedDateTime     = DateTime.UtcNow,
                };

                // The record patch uses the BypassFirewall flow and is re-read afterwards.
                var instance = await UpdateInstanceAsync(instanceId, update, ExecutionFlow.BypassFirewall);

                if (instance != null)
                {
                    // The statistics service is sent executionResult.cancelled for this record.
                    await jobExecStatsService.ReportExecutionResultAsync(
                        instance.sourceRuleId,
                        instance.sourceRuleObjectType ?? ruleType.FullTypeName(),
                        executionResult.cancelled);

                    if (updateJob)
                    {
                        // Only stop time, state and result are pushed to the rule; the null
                        // instance id and start time leave those fields out of the patch.
                        await UpdateJobAsync(
                            instance.sourceRuleId,
                            null,
                            null,
                            instance.stoppedDateTime,
                            instance.executionState,
                            instance.executionResult);
                    }

                    // True only when the updated record could be read back.
                    return true;
                }
            }
            catch (Exception er)
            {
                logger.Warn("Failed to updated an instance " + instanceId + ": " + er.Message);
            }

            return false;
        }

        /// <summary>
        /// Gets actions of an instances.
        /// </summary>
        private async Task<IEnumerable<A>> GetActionsAsync(string instanceId)
        {
            var path = GraphPath.Build(instancePath, instanceId, nameof(ruleExecutionRecord.actions));

            // Loads every action with the four properties CancelInstanceAsync inspects, using the
            // BypassFirewall flow.
            var allActions = await requestService.SearchAllAsync<A>(
                path,
                new[] { nameof(entity.id), nameof(actionRecord.name), nameof(actionRecord.actionResult), nameof(actionRecord.executionState) },
                null,
                ExecutionFlow.BypassFirewall);

            return allActions;
        }

        /// <summary>
        /// Updates the instance.
        /// </summary>
        private async Task<executionRecord> UpdateInstanceAsync(string instanceId, I patch, ExecutionFlow flow)
        {
            // Sends the patch, then reads the record again at the same path, so callers see stored
            // values; the return is whatever TryGetAsync gives.
            string path = GraphPath.Build(instancePath, instanceId);

            await requestService.UpdateNoResponseAsync(path, patch, patch: true, flow: flow);

            var instance = await requestService.TryGetAsync<I>(path, GetInstanceAttrs());

            return instance;
        }

        /// <summary>
        /// Updates the action.
        /// </summary>
        private Task UpdateActionAsync(string instanceId, string actionId, A patch, ExecutionFlow flow)
        {
            // The action lives at instancePath/instanceId/actions/actionId. The patch is sent
            // without reading it back.
            var actionObjectPath = GraphPath.Build(instancePath, instanceId, nameof(ruleExecutionRecord.actions), actionId);
            
            return requestService.UpdateNoResponseAsync(actionObjectPath, patch, patch: true, flow: flow);
        }


        #endregion

        #region Private

        /// <summary>
        /// Gets past instances of job.
        /// </summary>
        /// <param name="count">Limit number of items to return. Use -1 to get all.</param>
        private async Task<IEnumerable<executionRecord>> GetHistoryAsync(
            string id,
            int count,
            string filter,
            bool includeActions,
            params string[] props)
        {
            // History is always ordered newest first, so TopOption(count) keeps the latest runs.
            var options = new List<QueryOption>()
            {
                new OrderOption(nameof(ruleExecutionRecord.startedDateTime), false),
            };

            // A count of -1 adds no TopOption, so the limit is dropped.
            if (count != -1)
            {
                options.Add(new TopOption(count));
            }

            if (string.IsNullOrEmpty(filter) == false)
            {
                options.Add(new FilterOption(filter));
            }

            if (includeActions)
            {
                // When requested, each record expands its actions with only their id and name.
                options.Add(new ExpandSelectedOption(
                    new ExpandOptionItem(nameof(ruleExecutionRecord.actions), nameof(entity.id), nameof(actionRecord.name))
                ));
            }

            var path = GraphPath.Build(jobPath, id, nameof(job.executionHistory));

            // Reads the rule's executionHistory collection through SearchPageAsync with the
            // BypassFirewall flow, passing props as given.
            var instances = await requestService.SearchPageAsync<I>(path, props, options, ExecutionFlow.BypassFirewall);

            return instances;
        }

        private IEnumerable<string> GetActionAttrs()
        {
            // Computed on first use and reused for later action loads.
            if (defaultActionLoadProps == null)
            {
                defaultActionLoadProps = GetDefaultAttrs(actionType);
            }
            return defaultActionLoadProps;
        }

        private IEnumerable<string> GetInstanceAttrs()
        {
            // Computed on first use and reused for every later record read.
            if (defaultInstanceLoadProps == null)
            {
                defaultInstanceLoadProps = GetDefaultAttrs(instanceType);
            }
            return defaultInstanceLoadProps;
        }

        private string[] GetDefaultAttrs(IEdmEntityType type)
        {
            // Keeps each structural property unless its Heavy annotation evaluates to true;
            // properties without the annotation give null, which is not true, so they are kept.
            return schema.GetStructuralProps(type)
                .Where(p => annotationService.GetPropertyAnnotation(type, p, ShortTerms.Heavy)?.Get(ShortTerms.Heavy, false) != true)
                .ToArray();
        }

        #endregion

    }
}

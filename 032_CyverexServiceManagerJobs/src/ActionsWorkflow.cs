/*
 * Runs a job's configured actions one at a time and relays data between them. The constructor
 * pairs each action record with its config by index into an ActionContext. It also links each
 * data-producing action to the data-receiving actions right after it. Callers invoke RunNextAsync
 * repeatedly; each call advances one shared enumerator, runs or skips one action and returns its
 * report, or returns null once the workflow ends. Contexts get this workflow as their data
 * receiver, and PutDataAsync and GetQueryParamsAsync fan calls out to the linked receivers through
 * the same action runner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Ensure = Ensure.That.Ensure;

namespace Cyverex.ServiceManager.Jobs
{
    public class ActionsWorkflow : IActionsWorkflow, IActionDataReceiver
    {
        private readonly ILog logger;
        private readonly IActionRunner actionRunner;
        private readonly List<ActionContext> actionContexts;
        private readonly Dictionary<IJobActionContext, List<ActionContext>> receivers;
        /// <summary>
        /// Created once and never reset, so the actions can be walked only once, one per
        /// RunNextAsync call.
        /// </summary>
        private readonly IEnumerator<ActionContext> enumerator;
        private readonly IActionArguments actionArguments;

        private readonly JobContext jobContext;

        public ActionsWorkflow(
            ILog logger,
            IFactory<IActionRunner> actionRunner,
            IFactory<IJobAction> jobActionFactories,
            RuleExecutionRecords records,
            IFactory<IVariables> variablesFactory,
            IRequestService requestService,
            IMessageLogger messageLogger,
            JobContext jobContext,
            IJobWorkflowService jobWorkflowService,
            IActionArguments actionArguments
            )
        {
            this.logger = logger;
            this.jobContext = jobContext;
            this.actionArguments = actionArguments;

            // This runner handles every run, skip, data and completion call below.
            this.actionRunner = actionRunner.CreateInstance(jobContext.JobMgr.Traits);

            // Records and configs are paired by index, so differing lengths are rejected before
            // any context is built.
            if (records.ActionRecords.Length != records.ActionConfigs.Length)
            {
                throw new BadRequestException();
            }

            this.actionContexts = new List<ActionContext>();
            this.receivers = new Dictionary<IJobActionContext, List<ActionContext>>();

            for (var i = 0; i < records.ActionRecords.Length; i++)
            {
                var rec = records.ActionRecords[i];
                var conf = records.ActionConfigs[i];

                var action = jobActionFactories.GetInstance(conf.objectType);
                this.actionContexts.Add(new ActionContext(logger, action, requestService, messageLogger, this, jobContext, rec, conf, variablesFactory, jobWorkflowService));
            }

            // A producer gets only the unbroken run of dataReceiver actions right after it: for P,
            // R, R, X, R the producer P gets the first two R contexts, and X cuts off the last
            // one.
            for (int i = 0; i < this.actionContexts.Count; i++)
            {
                var action = this.actionContexts[i];
                if (!action.ActionConfig.dataProducer)
                {
                    continue;
                }

                this.receivers[action] = new List<ActionContext>();
                for (var j = i + 1; j < this.actionContexts.Count; j++)
                {
                    var receiver = this.actionContexts[j];
                    if (!receiver.ActionConfig.dataReceiver)
                    {
                        break;
                    }
                    this.receivers[action].Add(receiver);
                }
            }

            this.enumerator = this.actionContexts.GetEnumerator();
        }

        /// <summary>
        /// Last context in list order whose execution result is not the enum's zero value; null
        /// when none has one yet.
        /// </summary>
        private ActionContext LastAction => this.actionContexts.LastOrDefault(a => a.ExecutionReport.ExecutionResult != 0);

        public IEnumerable<actionConfig> ActionConfigs => this.actionContexts.Select(item => item.GetConfig<actionConfig>()).ToArray();

        public IEnumerable<ActionContext> ActionContexts => actionContexts;

        /// <summary>
        /// Returns null to end the workflow: on cancellation, on a critical failure that no later
        /// action can continue from, or when no actions remain.
        /// </summary>
        public async Task<ExecutionReport> RunNextAsync()
        {
            // Check if there is something in the execution report of the previous action
            // and stop workflow if this action failed, cancelled or critical
            var lastActionCtx = this.LastAction;
            var lastExecutionReport = lastActionCtx?.ExecutionReport;
            if (lastExecutionReport != null)
            {
                // Instantly stop the workflow if job has been cancelled
                if (lastExecutionReport.ExecutionResult == executionResult.cancelled)
                {
                    this.logger.Error("Job has been cancelled. " + this.jobContext.JobInstanceId);
                    return null;
                }

                // Skip next actions if current action failed and it was a critical action
                if (lastExecutionReport.ExecutionResult == executionResult.failure && lastExecutionReport.Critical && !this.jobContext.Verification)
                {
                    this.logger.Error("Critical action has failed. " + lastExecutionReport.ActionId + ".");

                    if (!this.actionContexts.SkipWhile(a => a != lastActionCtx).Skip(1).Any(a => a.ActionConfig.continueOnError))
                    {
                        return null;
                    }
                }
            }

            // Advancing comes after the stop checks, so an action is not consumed when the
            // workflow ends.
            if (!enumerator.MoveNext())
            {
                return null;
            }

            var action = enumerator.Current;
            if (action == null)
            {
                return null;
            }


            // Skip current action if previous critical actions failed
            if (this.actionContexts.TakeWhile(a => a != action).Any(a => a.ExecutionReport.ExecutionResult == executionResult.failure && a.ActionConfig.critical)
                && !action.ActionConfig.continueOnError)
            {
                await actionRunner.SkipActionAsync(action);
                return action.ExecutionReport;
            }

            await actionRunner.RunActionAsync(action);

            return action.ExecutionReport;
        }

        /// <summary>
        /// Returns true if any linked receiver returned true, and false when the producer has no
        /// receiver entry.
        /// </summary>
        public async Task<bool> PutDataAsync(IJobActionContext producer, JobActionData data)
        {
            var continueDataWriting = false;
            if (this.receivers.TryGetValue(producer, out var list))
            {
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        var ret = await actionRunner.PutDataAsync(item, data);
                        // The OR comes after each await, so every receiver still gets the data
                        // after one has returned true.
                        continueDataWriting |= ret;
                    }
                }

            }

            return continueDataWriting;
        }

        /// <summary>
        /// Returns null when the producer has no receiver entry; when no receiver answers, the
        /// result holds only the defaults.
        /// </summary>
        public async Task<QueryParameters> GetQueryParamsAsync(IJobActionContext producer, Provider.Contracts.Query.IRequestPath path, QueryParameters defaultParams)
        {
            if (this.receivers.TryGetValue(producer, out var list))
            {
                if (list != null)
                {
                    // Starting from default params
                    var combined = defaultParams == null ? new QueryParameters() : new QueryParameters(defaultParams);

                    foreach (var item in list)
                    {
                        // Each receiver is asked with the original defaults, not the combined
                        // result so far; non-null answers are merged in list order.
                        var gotParams = await actionRunner.GetQueryParamsAsync(item, path, defaultParams);
                        if (gotParams != null)
                        {
                            combined.Merge(gotParams);
                        }
                    }

                    return combined;
                }
            }

            return null;
        }

        public async Task CompleteAsync()
        {
            foreach (var actionCtx in this.actionContexts)
            {
                // Contexts at Completed or at the ActionStage zero value are passed over; the rest
                // are completed one by one through the runner.
                if (actionCtx.ExecutionReport.Stage == ActionStage.Completed || actionCtx.ExecutionReport.Stage == 0)
                {
                    // Completed already
                    continue;
                }
                await actionRunner.CompleteAsync(actionCtx);
            }
        }

        public Task<ActionContext> GetLastActionAsync() =>
            Task.FromResult(LastAction);

        public Task UpdateActionParametersAsync(GraphObject updateArgs)
        {
            // Only a non-null empty set returns early; a null updateArgs still runs the loop.
            if (updateArgs?.IsEmpty() == true)
            {
                return Task.CompletedTask;
            }

            foreach (var actionContext in this.ActionContexts)
            {
                // The update is applied to a clone, and the clone replaces the context's config
                // even when UpdateAction throws; the exception is only logged, so the remaining
                // actions are still updated.
                var actionConfig = (actionContext.ActionConfig.Clone() as actionConfig) as actionConfig;

                try
                {
                    this.actionArguments.UpdateAction(actionConfig, updateArgs);
                }
                catch (Exception ex)
                {
                    this.logger.Warn("Failed to update action " + actionContext.ActionId + " parameters", ex);
                }

                actionContext.ActionConfig = actionConfig;
            }

            return Task.CompletedTask;
        }
    }
}

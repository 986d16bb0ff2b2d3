/*
 * Runs a job's actions in order and relays data between them. The constructor builds one
 * ActionContext per history item, resolving each action from the objectType in its
 * "actionParameters" config. It then links every data-producing action to the consecutive data
 * receivers that follow it. RunNextAsync advances a single shared enumerator, so each call runs
 * the next action through one runner. The workflow passes itself into every context as the
 * IActionDataReceiver, which lets a producer push data to its receivers or ask them for query
 * parameters. CompleteAsync then finishes any action that was started but not completed.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using log4net;
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs
{
    public class JobWorkflow : IJobWorkflow, IActionDataReceiver
    {
        private readonly ILog logger;
        private readonly IActionRunner actionRunner;
        private readonly List<ActionContext> actionContexts;
        private readonly IDictionary<IActionContext, List<ActionContext>> receivers;
        private readonly IEnumerator<ActionContext> enumerator;

        public JobWorkflow(
            ILog logger,
            IFactory<IActionRunner> actionRunner,
            IFactory<IJobAction> jobActionFactories,
            IEnumerable<actionHistoryItem> actionInstances,
            IFactory<IVariables> variablesFactory,
            JobContext jobContext)
        {
            this.logger = logger;

            // One runner is built from the job manager's traits, and every action, data push and
            // query in this workflow goes through it.
            this.actionRunner = actionRunner.CreateInstance(jobContext.JobMgr.Traits);

            this.actionContexts = new List<ActionContext>();
            this.receivers = new Dictionary<IActionContext, List<ActionContext>>();
            foreach (var item in actionInstances)
            {
                var actionConfig = item.Get("actionParameters") as actionConfig;
                var action = jobActionFactories.GetInstance(actionConfig.objectType);
                this.actionContexts.Add(new ActionContext(logger, action, this, jobContext, item, variablesFactory));
            }

            // fill receivers
            for (var index = 0; index < actionContexts.Count; index++)
            {
                var producerAction = actionContexts[index];
                if (producerAction.ActionConfig.dataProducer)
                {
                    this.receivers[producerAction] = new List<ActionContext>();
                    // Only the unbroken run of receivers directly after the producer is linked.
                    // For the flags A producer, B receiver, C receiver, D not a receiver, E
                    // receiver, A gets [B, C], and E is not linked to A. A producer with no
                    // receiver after it gets an empty list.
                    for (var i = index + 1; i < actionContexts.Count; i++)
                    {
                        var candidate = actionContexts[i];
                        if (!candidate.ActionConfig.dataReceiver)
                        {
                            break;
                        }

                        this.receivers[producerAction].Add(candidate);
                    }
                }
            }

            // The enumerator is created once and never reset, so the actions can be walked through
            // only a single time.
            this.enumerator = this.actionContexts.GetEnumerator();
        }

        public IEnumerable<actionConfig> ActionConfigs
        {
            // Returns a fresh array of each context's config in job order, so changes made by
            // callers do not reach the contexts.
            get => this.actionContexts.Select(item => item.GetConfig<actionConfig>()).ToArray();
        }

        public async Task<ExecutionReport> RunNextAsync()
        {
            // After the last action this returns false on this call and on every later one, so the
            // result stays null once the job is exhausted.
            if (!this.enumerator.MoveNext())
            {
                return null;
            }

            await this.actionRunner.RunActionAsync(this.enumerator.Current);
            // The report is read only after the runner's task finishes, so it reflects the state
            // after the action has run.
            return this.enumerator.Current.ExecutionReport;
        }

        public async Task PutDataAsync(IActionContext producer, JobActionData data)
        {
            // Data from a context with no receiver entry is ignored. This covers any action that
            // is not a data producer.
            if (this.receivers.TryGetValue(producer, out var traits) && traits != null)
            {
                foreach (var receiver in traits)
                {
                    // Receivers get the data one at a time, in job order, and each is awaited
                    // before the next.
                    await this.actionRunner.PutDataAsync(receiver, data);
                }
            }
        }

        public async Task<ReceiverDataParams> GetQueryParamsAsync(IActionContext producer, QueryDataParams defaultParams)
        {
            // Returns null when the producer has no entry. When all receivers return null or have
            // no properties, it returns an empty Properties array instead.
            if (this.receivers.TryGetValue(producer, out var receivers) &&
                receivers != null)
            {
                var collected = new List<ReceiverDataParams>();
                foreach (var receiver in receivers)
                {
                    var @params = await this.actionRunner.GetQueryParamsAsync(receiver, defaultParams);
                    if (@params != null)
                    {
                        collected.Add(@params);
                    }
                }

                return new ReceiverDataParams
                {
#pragma warning disable CS0612 // Type or member is obsolete
#pragma warning disable CS0618 // Type or member is obsolete
                    Properties = collected
                           .Where(p => p.Properties != null)
                           .SelectMany(p => p.Properties)
                           .Distinct()
                           .ToArray()
#pragma warning restore CS0618 // Type or member is obsolete
#pragma warning restore CS0612 // Type or member is obsolete
                };
            }

            return null;
        }

        public async Task CompleteAsync()
        {
            foreach (var action in this.actionContexts)
            {
                var stage = action.ExecutionReport.Stage;
                // Actions that were never started (None) or already Completed are skipped. Any
                // other stage, such as one left mid-run, is completed through the runner.
                if (stage != ActionStage.Completed && stage != ActionStage.None)
                {
                    await this.actionRunner.CompleteAsync(action);
                }
            }
        }
    }
}

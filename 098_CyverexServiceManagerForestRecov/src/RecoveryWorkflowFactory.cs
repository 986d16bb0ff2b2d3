using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// Default forest recovery factory.
    /// </summary>
    public class RecoveryWorkflowFactory : IRecoveryWorkflowFactory
    {
        private readonly ILog logger;
        private readonly IFactory<IRecoveryWorkflow> factory;
        private readonly IJobContextService jobContextService;
        /// <summary>
        /// Live workflows keyed by workflow ID; an entry exists from CreateAsync until
        /// CompleteAsync, so lookups for any other ID return null.
        /// </summary>
        private readonly ConcurrentDictionary<string, IRecoveryWorkflow> workflows;

        /// <summary>
        /// Initializes a new instance of the <see cref="RecoveryWorkflowFactory"/> class.
        /// </summary>
        /// <param name="logger">Logger object.</param>
        /// <param name="jobContextService">Job action context service.</param>
        /// <param name="factory">Recovery workflow factory.</param>
        public RecoveryWorkflowFactory(
            ILog logger,
            IJobContextService jobContextService,
            IFactory<IRecoveryWorkflow> factory)
        {
            this.logger = logger;
            this.factory = factory;
            this.jobContextService = jobContextService;
            this.workflows = new ConcurrentDictionary<string, IRecoveryWorkflow>();
        }

        /// <summary>
        /// Gets the action item info for the agent to execute.
        /// </summary>
        /// <param name="context">The action context.</param>
        /// <returns>Returns the action details.</returns>
        public async Task<IJobWorkflowItem?> GetActionItemAsync(
            IJobActionContext context)
        {
            return await this.GetItemAsync(context);
        }

        /// <summary>
        /// Gets forest recovery workflow action item.
        /// </summary>
        /// <param name="context">Job action context.</param>
        /// <returns>Returns the workflow action item info.</returns>
        public async Task<IRecoveryWorkflowItem?> GetItemAsync(
            IJobActionContext context)
        {
            // A missing or differently typed action config gives a null workflow ID, which
            // GetAsync turns into a null result rather than an error.
            var workflowConfig = context.GetConfig<workflowActionConfig>();

            var workflow = await this.GetAsync(workflowConfig?.workflowId);

            // Returns null when no workflow is registered for the ID, so agents asking before
            // creation or after completion get no item.
            return workflow == null ?
                null :
                await workflow.GetCurrentItemAsync(context);
        }

        /// <summary>
        /// Gets recovery workflow items info.
        /// </summary>
        /// <param name="workflowId">The workflow unique ID.</param>
        /// <returns>Returns the list of workflow items.</returns>
        public async Task<IEnumerable<RecoveryItemState>> GetWorkflowItemsAsync(
            string? workflowId)
        {
            var workflow = await this.GetAsync(workflowId);

            // An unknown or empty workflow ID yields an empty sequence, never null, so callers can
            // enumerate without checking.
            return workflow == null ?
                Enumerable.Empty<RecoveryItemState>() :
                await workflow.GetItemStatesAsync();
        }

        /// <summary>
        /// Gets forest recovery workflow action item for an action record.
        /// </summary>
        /// <param name="actionRecord">The action record.</param>
        /// <returns>Returns the workflow action item info.</returns>
        public async Task<IJobWorkflowItem?> GetActionItemAsync(
            actionRecord actionRecord)
        {
            // The action record's parent is the job record; without one there is nothing to look
            // up in the workflow, so the method returns null.
            var jobRecordId = actionRecord.parentId;
            if (string.IsNullOrEmpty(jobRecordId))
            {
                return null;
            }

            // Only actions that are currently running have a context; finished or unknown actions
            // return null here.
            var context = this.jobContextService.GetRunningAction(actionRecord.id);
            if (context == null)
            {
                return null;
            }

            // The config is cast with "as", so an action whose config is not a workflow config
            // falls through to the empty-ID check below instead of throwing.
            var workflowConfig = context.ActionConfig as workflowActionConfig;

            var workflowId = workflowConfig?.workflowId;
            if (string.IsNullOrEmpty(workflowId))
            {
                return null;
            }

            var workflow = await this.GetAsync(workflowId);

            // The item is located by job record ID, not by current position, so the agent gets the
            // step tied to its own job record.
            return workflow == null ?
                null :
                await workflow.GetItemByJobRecordAsync(
                    jobRecordId);
        }

        /// <summary>
        /// Gets an instance of the workflow item for a given workflow.
        /// </summary>
        /// <param name="workflowId">The workflow unique ID.</param>
        /// <returns>Returns the workflow instance.</returns>
        public Task<IRecoveryWorkflow?> GetAsync(
            string? workflowId)
        {
            if (string.IsNullOrEmpty(workflowId))
            {
                return Task.FromResult<IRecoveryWorkflow?>(null);
            }

            // A missing key leaves instance null, which maps to a null result below; the task is
            // always already completed.
            this.workflows.TryGetValue(workflowId, out var instance);

            return instance != null ?
                Task.FromResult<IRecoveryWorkflow?>(instance) :
                Task.FromResult<IRecoveryWorkflow?>(null);
        }

        /// <summary>
        /// Creates an instance of the workflow item for a given context.
        /// </summary>
        /// <param name="context">The action context.</param>
        /// <param name="workflowId">The workflow unique ID.</param>
        /// <returns>Returns the workflow instance.</returns>
        public Task<IRecoveryWorkflow> CreateAsync(
            IJobActionContext context,
            string workflowId)
        {
            this.logger.Info($"Creating the forest recovery workflow. " +
                $"Job: {context.JobContext.JobInstanceId} " +
                $"Action: {context.ActionId}");

            // A new instance is built before the add is attempted, so a concurrent or repeated
            // call for the same ID still constructs one that is then discarded.
            var instance = this.factory.CreateInstance(context, workflowId);

            // The first instance added for an ID wins; later callers receive that stored instance
            // rather than their own.
            if (!this.workflows.TryAdd(workflowId, instance))
            {
                // Can return null if the winning entry was removed by CompleteAsync between TryAdd
                // and this lookup, despite the non-null annotation.
                return this.GetAsync(workflowId)!;
            }

            return Task.FromResult(instance);
        }

        /// <summary>
        /// Invokes when the current workflow execution is completed.
        /// </summary>
        /// <param name="workflowId">The workflow unique ID.</param>
        public Task CompleteAsync(string workflowId)
        {
            // Removing an ID that is not present is a no-op, so completing twice does nothing.
            this.workflows.TryRemove(workflowId, out var _);

            return Task.CompletedTask;
        }
    }
}

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    using Cyverex.ServiceManager.ForestRecovery.Contracts;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
    using EnsureThat;
    using log4net;
    using System.Threading.Tasks;

    /// <summary>
    /// Defines an action for the krbtgt password reset.
    /// </summary>
    public sealed class ResetKrbtgtPasswordAction : AgentAction
    {
        #region Constants

        /// <summary>
        /// Supplies the workflow that holds the krbtgt password per domain.
        /// </summary>
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ResetKrbtgtPasswordAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A service provider.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        /// <param name="recoveryWorkflowFactory">A recovery workflow factory.</param>
        public ResetKrbtgtPasswordAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService, IRecoveryWorkflowFactory recoveryWorkflowFactory)
            : base(logger, agentTaskService, requestService)
        {
            // Stored as given, without null checks.
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // checking arguments
            var actionConfig = context.GetConfig<resetKrbtgtPasswordActionConfig>();
            // The config must exist; its workflowId selects the workflow.
            _ = EnsureArg.IsNotNull(actionConfig);

            // Logged before the workflow and password lookups run.
            Logger.Info("Starting the krbtgt password reset action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // fetching the workflow
            var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);

            // fetching the current item
            var currentItem = await workflow.GetCurrentItemAsync(context);

            // fetching krbtgt passwords
            var krbtgtPassword = await workflow.GetKrbtgtPasswordAsync(currentItem.Settings.domainName);

            // The krbtgt password is taken from the workflow for the current item's domain, so
            // every controller of that domain receives the same value.
            var command = new resetKrbtgtPasswordCommand { krbtgtPassword = krbtgtPassword };

            // executing the task
            return await ExecuteCommandAsync<agentActionResult>(
                context,
                command);
        }
    }
}

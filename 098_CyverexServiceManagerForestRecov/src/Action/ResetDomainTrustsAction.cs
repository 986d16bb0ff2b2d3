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
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Defines an action for the trust reset.
    /// </summary>
    public sealed class ResetDomainTrustsAction : AgentAction
    {
        #region Constants

        /// <summary>
        /// Supplies the workflow that holds the trust passwords per domain.
        /// </summary>
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ResetDomainTrustsAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A service provider.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        /// <param name="recoveryWorkflowFactory">A recovery workflow factory.</param>
        public ResetDomainTrustsAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService, IRecoveryWorkflowFactory recoveryWorkflowFactory)
            : base(logger, agentTaskService, requestService)
        {
            // Stored as given, without null checks.
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // checking arguments
            var actionConfig = context.GetConfig<resetDomainTrustActionConfig>();
            // The config must exist; its workflowId selects the workflow, so the null-conditional
            // access later never sees null.
            _ = EnsureArg.IsNotNull(actionConfig);

            // Logged before the workflow and password lookups run.
            Logger.Info("Starting the trust reset action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // fetching the workflow
            var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);

            // fetching the current item
            var currentItem = await workflow.GetCurrentItemAsync(context);

            // fetching trust passwords
            var trustPasswords = await workflow.GetTrustPasswordsAsync(currentItem.Settings.domainName);

            // preparing the command
            var command = new resetTrustCommand
            {
                trustPasswords = trustPasswords?.ToArray()
            };

            // executing the task
            return await ExecuteCommandAsync<agentActionResult>(
                context,
                command);
        }
    }
}

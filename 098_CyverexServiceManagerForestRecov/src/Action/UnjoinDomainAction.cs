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
    /// Defines an action for the domain unjoin.
    /// </summary>
    public sealed class UnjoinDomainAction : AgentAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnjoinDomainAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A service provider.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        public UnjoinDomainAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // checking arguments
            var actionConfig = context.GetConfig<unjoinDomainActionConfig>();
            // The config must exist even though the command takes no values from it.
            _ = EnsureArg.IsNotNull(actionConfig);

            // Logged before the unjoin command is sent to the agent.
            Logger.Info("Starting unjoin domain action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // executing the task
            return await ExecuteCommandAsync<agentActionResult>(
                context,
                new unjoinDomainCommand());
        }
    }
}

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
    /// Defines an action for the reboot.
    /// </summary>
    public sealed class RebootAction : AgentAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RebootAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A service provider.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        public RebootAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // checking arguments
            var actionConfig = context.GetConfig<rebootActionConfig>();
            // EnsureArg.IsNotNull throws when the action config is missing, so the job stops here
            // before any command reaches the agent.
            _ = EnsureArg.IsNotNull(actionConfig);

            // The job instance id and action id in the log line tie this step to its job when
            // several recoveries run at once.
            Logger.Info("Starting the reboot action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // preparing the command
            agentCommand command = actionConfig.waitForCompletion is true
                ? new stagedRebootCommand()
                : new rebootCommand();

            // executing the task
            return await ExecuteCommandAsync<agentActionResult>(
                context,
                command);
        }
    }
}

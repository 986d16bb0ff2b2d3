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
    /// Defines an action for the file replication start.
    /// </summary>
    public sealed class StartReplicationServiceAction : AgentAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StartReplicationServiceAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A service provider.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        public StartReplicationServiceAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // This action reads no config, so nothing is checked before the replication start
            // command is sent.
            Logger.Info("Starting the file replication start action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // executing the task
            return await ExecuteCommandAsync<agentActionResult>(
                context,
                new startReplicationServiceCommand());
        }
    }
}

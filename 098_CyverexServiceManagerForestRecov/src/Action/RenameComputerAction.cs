namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    using Cyverex.ServiceManager.Common.Contracts.Exceptions;
    using Cyverex.ServiceManager.ForestRecovery.Contracts;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
    using EnsureThat;
    using log4net;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Defines an action for the rename computer.
    /// </summary>
    public sealed class RenameComputerAction : AgentAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RenameComputerAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A service provider.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        public RenameComputerAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // checking arguments
            var actionConfig = context.GetConfig<renameComputerActionConfig>();
            // A missing config throws here, before the name lookup, so the fallback below is never
            // tried without a config.
            _ = EnsureArg.IsNotNull(actionConfig);

            // Logged before the name is resolved, so a failed lookup still leaves a start entry
            // for this action.
            Logger.Info("Starting the rename computer action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // determining the name
            var name = actionConfig.computerName
                ?? (context.JobContext.GetActionResult<backupInfoActionResult>()?.commandResult as backupInfoCommandResult)?.hostName;

            // The configured computerName wins; only when it is null is the hostName from the
            // earlier backup info result used. An empty configured name is not replaced by the
            // fallback and ends here as not found.
            if (string.IsNullOrEmpty(name))
            {
                // No command is sent without a name; the action fails with NotFoundException
                // instead of renaming to an empty value.
                throw new NotFoundException();
            }

            // preparing the command
            var command = new renameComputerCommand
            {
                computerName = name
            };

            // executing the task
            return await ExecuteCommandAsync<agentActionResult>(
                context,
                command);
        }
    }
}

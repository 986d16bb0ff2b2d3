/*
 * Resets an administrator account password on the target through the agent, or skips the step when
 * no new password is configured. After the configuration is validated, a null or empty new
 * password yields a skipped, idle-run result built locally, so no agent command is issued.
 * Otherwise the new password and the configured user name go into a reset command. The base
 * class's ExecuteCommandAsync sends that command and its result is returned.
 */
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
    /// Defines an action for the administrator password reset.
    /// </summary>
    public sealed class ResetAdminAccountPasswordAction : AgentAction
    {
        #region Constants

        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ResetAdminAccountPasswordAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A service provider.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        /// <param name="recoveryWorkflowFactory">A recovery workflow factory.</param>
        public ResetAdminAccountPasswordAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService, IRecoveryWorkflowFactory recoveryWorkflowFactory)
            : base(logger, agentTaskService, requestService)
        {
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // checking arguments
            var actionConfig = context.GetConfig<resetAdminAccountPasswordActionConfig>();
            // EnsureThat throws an ArgumentNullException when the action has no configuration of
            // this type, before any logging or agent work.
            _ = EnsureArg.IsNotNull(actionConfig);

            // skipping the execution
            if (string.IsNullOrEmpty(actionConfig.newAdminPassword))
            {
                // Both null and empty passwords land here. The result reuses the action id and
                // configured name so the job can still report the step, and idleRun marks that
                // nothing was run.
                return new commonActionResult
                {
                    id = context.ActionId,
                    name = actionConfig.name,
                    executionResult = executionResult.skipped,
                    idleRun = true
                };
            }

            // Logging comes after the skip check, so skipped runs write no start entry, and the
            // password is not part of the message.
            Logger.Info("Starting the administrator password reset action. Job: "+ context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // preparing the command
            var command = new resetAdminPasswordCommand
            {
                newAdminPassword = actionConfig.newAdminPassword,
                adminUserName = actionConfig.adminUserName
            };

            // executing the task
            return await ExecuteCommandAsync<agentActionResult>(
                context,
                command);
        }
    }
}

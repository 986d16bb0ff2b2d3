/*
 * Seizes FSMO roles on the target controller through the agent. Roles come from the configuration
 * first; when that list is null or empty, they come from the recovery workflow for the current job
 * context. Each role is mapped with FsmoRoleNames.ToFsmoRole, and the names of the results are
 * joined with commas into one string with no spaces, so two roles become a value like
 * "First,Second". When neither source yields roles, a success result is returned without
 * contacting the agent.
 */
namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    using Cyverex.ServiceManager.Extensions;
    using Cyverex.ServiceManager.ForestRecovery.Contracts;
    using Cyverex.ServiceManager.ForestRecovery.Extensions;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
    using EnsureThat;
    using log4net;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Defines an action for the FSMO roles seize.
    /// </summary>
    public sealed class SeizeRolesAction : AgentAction
    {
        #region Constants

        /// <summary>
        /// Used only when the configuration lists no roles.
        /// </summary>
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SeizeRolesAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A service provider.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        /// <param name="recoveryWorkflowFactory">A recovery workflow factory.</param>
        public SeizeRolesAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService, IRecoveryWorkflowFactory recoveryWorkflowFactory)
            : base(logger, agentTaskService, requestService)
        {
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // checking arguments
            var actionConfig = context.GetConfig<seizeRolesActionConfig>();
            // Throws ArgumentNullException when the configuration is missing.
            _ = EnsureArg.IsNotNull(actionConfig);

            Logger.Info("Starting the FSMO roles seize action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // determine the roles
            var roles = actionConfig.roles;
            // IsNullOrEmpty covers both a null and a zero-length role list, so an explicitly empty
            // list in the configuration still falls back to the workflow.
            if (roles.IsNullOrEmpty())
            {
                // fetching the workflow
                var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);

                // A null from GetRolesAsync stays null through the null-conditional ToArray and is
                // caught by the skip check below.
                roles = (await workflow.GetRolesAsync(context))?.ToArray();
            }

            // skipping the execution
            if (roles.IsNullOrEmpty())
            {
                // Reported as success rather than skipped, and without idleRun, so the step looks
                // completed when there was nothing to seize.
                return new commonActionResult
                {
                    id = context.ActionId,
                    name = actionConfig.name,
                    executionResult = executionResult.success
                };
            }

            // preparing the command
            var command = new seizeRolesCommand
            {
                fsmoRoles = string.Join(",", roles.Select(a => FsmoRoleNames.ToFsmoRole(a).ToString()))
            };

            // executing the task
            return await ExecuteCommandAsync<agentActionResult>(
                context,
                command);
        }
    }
}

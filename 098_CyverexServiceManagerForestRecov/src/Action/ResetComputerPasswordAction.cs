/*
 * Resets the current domain controller's computer account password and gives it the passwords of
 * the other controllers in the same domain. The recovery workflow named in the configuration
 * supplies the current item and the states of the items in its domain. The current item is dropped
 * from that list, and each remaining item becomes an account name and password pair keyed by its
 * controller NetBIOS name. The command is then sent through the base class's ExecuteCommandAsync.
 */
namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.ForestRecovery.Contracts;
    using Cyverex.ServiceManager.ForestRecovery.Models;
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
    /// Defines an action for the computer password reset.
    /// </summary>
    public sealed class ResetComputerPasswordAction : AgentAction
    {
        #region Constants

        private readonly IPasswordGenerator passwordGenerator;
        /// <summary>
        /// Resolves the workflow by the configured workflow id; the workflow holds the
        /// per-controller passwords used below.
        /// </summary>
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ResetComputerPasswordAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A service provider.</param>
        /// <param name="passwordGenerator">A password generator.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        /// <param name="recoveryWorkflowFactory">A recovery workflow factory.</param>
        public ResetComputerPasswordAction(ILog logger, IRequestService requestService, IPasswordGenerator passwordGenerator, IAgentTaskService agentTaskService, IRecoveryWorkflowFactory recoveryWorkflowFactory)
            : base(logger, agentTaskService, requestService)
        {
            this.passwordGenerator = passwordGenerator;
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // checking arguments
            var actionConfig = context.GetConfig<resetComputerPasswordActionConfig>();
            // Throws ArgumentNullException when the configuration is missing.
            _ = EnsureArg.IsNotNull(actionConfig);

            // Example: with controllers A (current), B and C in one domain, the command carries
            // A's computer password as controllerPassword and two entries, for B and C, in
            // otherControllersPasswords. A domain holding only A gives an empty array. The filter
            // compares items with != against the instance returned by GetCurrentItemAsync.
            Logger.Info("Starting the password reset action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // fetching the workflow
            var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);

            // fetching the current item
            var currentItem = await workflow.GetCurrentItemAsync(context);

            // fetching item states
            var itemStates = (await workflow.GetItemStatesAsync(currentItem.Settings.domainName))
                .Where(a => a.Item != currentItem);

            // preparing the command
            var command = new resetComputerPasswordCommand
            {
                controllerPassword = currentItem.ComputerPassword,
                otherControllersPasswords = itemStates.Select(
                    a => new accountPassword
                    {
                        accountName = a.Item.Target.ControllerNetbiosName,
                        password = a.Item.ComputerPassword
                    })
                    .ToArray()
            };

            // executing the task
            return await ExecuteCommandAsync<agentActionResult>(
                context,
                command);
        }
    }
}

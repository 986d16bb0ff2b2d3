/*
 * Supplies the uninstallControllerCommand to the shared flow in DCPromoBaseAction, which handles
 * sending, the reboot retry and failure detection. This class only maps the action config to the
 * fields of the command.
 */
using EnsureThat;
using log4net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class DemoteControllerAction : DCPromoBaseAction
    {
        public DemoteControllerAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
            : base(logger, requestService, agentTaskService)
        {

        }

        public override Task<agentCommand> GetCommandAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<demoteControllerActionConfig>();

            // A missing config throws here, before anything is logged or sent to the agent.
            EnsureArg.IsNotNull(actionConfig);

            Logger.Info($"Starting the DC uninstallation action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            // The domain user name and password from the config become the admin user fields of
            // the command.
            return Task.FromResult<agentCommand>(new uninstallControllerCommand
            {
                adminUserPassword = actionConfig.domainUserPassword,
                adminUserName = actionConfig.domainUserName,
                dSRMPassword = actionConfig.dSRMPassword
            });
        }
    }
}

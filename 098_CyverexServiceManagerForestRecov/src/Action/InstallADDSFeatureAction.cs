/*
 * Asks the remote agent to install the ADDS feature. ExecuteAsync logs the job instance and action
 * ids, then sends an installADDSFeatureCommand through the inherited ExecuteCommandAsync.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public class InstallADDSFeatureAction : AgentAction
{
    public InstallADDSFeatureAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
        : base(logger, agentTaskService, requestService)
    {
    }

    public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        Logger.Info($"Install ADDS feature start action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        // The command is sent with no properties set. The agent's result is returned as-is and is
        // not inspected here.
        var result = await ExecuteCommandAsync<agentActionResult>(
            context,
            new installADDSFeatureCommand());

        return result;
    }
}

/*
 * Passes the NetBIOS and LLMNR protocol states from the action config to the agent as a
 * configureNetBIOSCommand. The command is sent only when at least one of the two states is present
 * and not unspecified. Otherwise the action returns success marked as an idle run without
 * contacting the agent.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Action {
    public class ConfigureNetBIOSAction : AgentAction {
        public ConfigureNetBIOSAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService) : base(logger, agentTaskService, requestService) {
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context) {
            var config = context.GetConfig<configureNetBIOSActionConfig>();
            EnsureThat.EnsureArg.IsNotNull(config);

            // Either protocol alone is enough. For example, a null NetBIOS state with LLMNR set to
            // a concrete state still sends the command.
            if ((config.stateNetBIOSProtocol.HasValue && config.stateNetBIOSProtocol.Value != protocolState.unspecified) ||
                (config.stateLLMNRProtocol.HasValue && config.stateLLMNRProtocol.Value != protocolState.unspecified)) {

                Logger.Info("Configure NetBIOS start action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

                // Both values go through unchanged, so the protocol that was not set arrives as
                // null or unspecified.
                return await ExecuteCommandAsync<agentActionResult>(context, new configureNetBIOSCommand {
                    NetBIOSProtocol = config.stateNetBIOSProtocol,
                    LLMNRProtocol = config.stateLLMNRProtocol
                });
            }
            else {
                // idleRun marks that no command was sent. It lets a run that changed nothing be
                // told apart from one where the agent did the work.
                return new commonActionResult {
                    id = context.ActionId,
                    executionResult = executionResult.success,
                    idleRun = true,
                    name = config.name
                };
            }
        }
    }
}

/*
 * Sets the Windows Update service state on the agent host and checks it afterwards. ExecuteAsync
 * either skips when no state is configured or sends a windowsUpdateCommand carrying the configured
 * state. VerifyAsync sends a checkWindowsUpdateCommand, reports its command result as
 * verification, and returns it.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class WindowsUpdateAction : AgentAction
    {
        public WindowsUpdateAction(
            ILog logger,
            IRequestService requestService,
            IAgentTaskService agentTaskService) : base(logger, agentTaskService, requestService)
        {
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<configureWindowsUpdateActionConfig>();
            EnsureArg.IsNotNull(actionConfig);

            // An unset nullable state means there is nothing to apply, so the action returns a
            // skipped, idle result without contacting the agent.
            if (!actionConfig.windowsUpdateState.HasValue)
            {
                Logger.Info("Settings is not configured. Skipping action.");

                return new commonActionResult()
                {
                    id = context.ActionId,
                    name = actionConfig.name,
                    executionResult = executionResult.skipped,
                    idleRun = true
                };
            }

            var command = new windowsUpdateCommand()
            {
                windowsUpdateState = actionConfig.windowsUpdateState
            };

            Logger.Info("Configure Windows Uptate service start action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // The agent's result is returned unchanged.
            return await this.ExecuteCommandAsync<agentActionResult>(context, command);
        }

        /// <summary>
        /// Any failure, whether from sending the check or from reporting its result, is reported as
        /// an error-severity verification entry with the exception message and then rethrown, so
        /// the caller still sees the failure.
        /// </summary>
        public override async Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            try
            {
                var command = new checkWindowsUpdateCommand();
                var checkResult = await this.ExecuteCommandAsync<agentActionResult>(context, command);

                await this.ReportVerificationCommandResultAsync(context, checkResult.commandResult);

                return checkResult;
            }
            catch (System.Exception ex)
            {
                await this.ReportVerificationAsync(context, severity.error, ex.Message);
                throw;
            }
        }
    }
}

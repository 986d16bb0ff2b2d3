/*
 * Runs a dcPromo command through an agent and turns its outcome into an action result. Subclasses
 * supply the command through GetCommandAsync. ExecuteAsync sends it, and if the returned dcPromo
 * result asks for a retry after reboot, it sends a staged reboot command and then the same command
 * once more. The final result is then checked: a status of "error" or an error code of 11 or
 * higher marks it as failed.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agent.Forest;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public abstract class DCPromoBaseAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
        : AgentAction(logger, agentTaskService, requestService)
    {
        /// <summary>
        /// Error codes at or above this value count as failure even when the status is not "error";
        /// for example, code 11 fails, while code 10 passes unless the status says error.
        /// </summary>
        private const int DcPromoFailureCode = 11;

        /// <summary>
        /// The same command instance this returns is sent again on the retry after a reboot.
        /// </summary>
        public abstract Task<agentCommand> GetCommandAsync(IJobActionContext context);

        public async override Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var command = await GetCommandAsync(context);

            Logger.Debug($"Command: {command.name}");

            var result = await ExecuteCommandAsync<dcPromoActionResult>(context, command);

            Logger.Debug("result: " + result?.Dump());

            if (result.commandResult is dcPromoCommandResult dcPromoCommandResult1)
            {
                Logger.Debug("dcPromoCommandResult1.dcPromoResult: " + dcPromoCommandResult1.dcPromoResult?.Dump());

                if (dcPromoCommandResult1.dcPromoResult?.retryAfterReboot == true)
                {
                    Logger.Debug("Reboot is required");

                    // The reboot command's own result is discarded; only the second dcPromo
                    // attempt's result is evaluated.
                    _ = await ExecuteCommandAsync<agentActionResult>(context, new stagedRebootCommand());

                    Logger.Debug("Second Try to " + command.name);

                    // This retry happens at most once; if the second result again asks for a
                    // reboot, that request is ignored and the result is treated as final.
                    result = await ExecuteCommandAsync<dcPromoActionResult>(context, command);
                }
            }

            Logger.Debug("result: " + result?.Dump());

            if (result.commandResult is dcPromoCommandResult dcPromoCommandResult2)
            {
                Logger.Debug("dcPromoCommandResult2.dcPromoResult: " + dcPromoCommandResult2.dcPromoResult?.Dump());

                var dcPromoResult = dcPromoCommandResult2.dcPromoResult;

                if (IsDcPromoFailed(dcPromoResult))
                {
                    result.executionResult = executionResult.failure;

                    // Errors already reported by the agent are kept; an error built from the
                    // dcPromo message and code is added only when none exist.
                    if (result.errors == null || result.errors.Length == 0)
                    {
                        result.errors = [new executionError
                            {
                                message = dcPromoResult.message,
                                code = dcPromoResult.errorCode.ToString()
                            }];
                    }
                }
            }

            return result;
        }

        private bool IsDcPromoFailed(dcPromoResult dcPromoResult)
        {
            // A null dcPromo result never counts as failure, and the status match ignores case.
            return dcPromoResult is not null &&
                (
                    "error".Equals(dcPromoResult.status, StringComparison.OrdinalIgnoreCase) ||
                    dcPromoResult.errorCode >= DcPromoFailureCode
                );
        }
    }
}

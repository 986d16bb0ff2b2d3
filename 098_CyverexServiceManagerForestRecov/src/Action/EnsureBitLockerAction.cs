/*
 * Makes sure BitLocker is set up on the agent's host, but only when the job's backup is encrypted.
 * The command can also install the feature. If the install reports that a reboot is needed, the
 * action either issues a staged reboot or fails with a reboot-required error, depending on the
 * config. Verification runs exactly the same steps.
 */
using System.Linq;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public sealed class EnsureBitLockerAction : AgentAction
{
    public EnsureBitLockerAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService) :
        base(logger, agentTaskService, requestService)
    {
    }

    public override async Task<ServiceManager.Schema.Contracts.Models.Jobs.actionResult> ExecuteAsync(IJobActionContext context)
    {
        Logger.Info(
            $"Starting Ensure BitLocker action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        var actionConfig = context.GetConfig<ensureBitLockerActionConfig>();
        var command = new ensureBitLockerCommand { installFeature = actionConfig.install };

        // Relies on the job holding an access-backup action config, and the first one found
        // decides. Unencrypted backups skip the action as an idle run, and the agent is not
        // contacted.
        if (!context.JobContext.ActionConfigs.OfType<accessBackupActionConfig>().FirstOrDefault().isEncrypted)
        {
            return new commonActionResult { id = context.ActionId, name = actionConfig.name, executionResult = executionResult.skipped, idleRun = true };
        }

        var result = await ExecuteCommandAsync<agentActionResult>(context, command);

        // The reboot path applies only when the command result is an install-feature result that
        // reports a required reboot. Otherwise the agent's result is returned unchanged.
        if (result.commandResult is installFeatureCommandResult featureResult &&
            featureResult.rebootRequired)
        {
            Logger.Debug("Reboot is required");
            if (actionConfig.reboot)
            {
                // When reboots are allowed, the staged reboot command's result replaces the
                // install result.
                return await ExecuteCommandAsync<agentActionResult>(context, new stagedRebootCommand());
            }

            // When reboots are not allowed, the action fails with a reboot-required error under
            // its own id and name.
            return new commonActionResult
            {
                id = context.ActionId,
                name = actionConfig.name,
                executionResult = executionResult.failure,
                errors = new[]
                {
                    new executionError
                    {
                        message = Errors.Forest_BackupBitLockerFeatureRebootRequired
                    }
                }
            };
        }

        return result;
    }

    /// <summary>
    /// Verification can therefore skip, install the feature or reboot, exactly as execution does.
    /// </summary>
    public override Task<ServiceManager.Schema.Contracts.Models.Jobs.actionResult> VerifyAsync(IJobActionContext context)
    {
        // Just run normally, it does not have to do anything special.
        return ExecuteAsync(context);
    }
}

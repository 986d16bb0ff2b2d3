/*
 * Runs an authoritative Active Directory restore on an agent, or skips it when there is nothing to
 * mark authoritative. GetAgentCommand holds the one decision used by both entry points: the list
 * of subtree DNs comes from the configuration or, for a complete restore, from the default
 * partition reported by an earlier backup-info action. CheckExecuteConditionsAsync reports whether
 * that command exists. ExecuteAsync either returns a skipped result or posts one job message per
 * subtree and then sends the command.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public sealed class AuthoritativeRestoreAction : AgentAction
{
    /// <summary>
    /// Default version increment sent to the agent whenever the configured value is 0.
    /// </summary>
    private const long VERSION_INCREMENT = 100000L;

    public AuthoritativeRestoreAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService) : base(logger, agentTaskService, requestService) { }

    public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        authoritativeRestoreActionConfig actionConfig = context.GetConfig<authoritativeRestoreActionConfig>();
        EnsureArg.IsNotNull(actionConfig, nameof(actionConfig));
        Logger.Info("Starting the authoritative restore action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

        // A null command means no subtree was found, not that an error occurred.
        authoritativeRestoreCommand agentCommand = GetAgentCommand(context, actionConfig);
        if (agentCommand == null)
        {
            Logger.Info("Authoritative restore is not configured. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);
            // Marked skipped and idleRun, so the agent is never contacted for this action.
            return new commonActionResult
            {
                id = context.ActionId,
                name = actionConfig.name,
                executionResult = executionResult.skipped,
                idleRun = true
            };
        }

        // Each DN to be restored authoritatively is reported as a separate informational job
        // message before the command is sent.
        if (agentCommand.authoritativeSubtreeDN?.Any() ?? false)
        {
            foreach (string subtree in agentCommand.authoritativeSubtreeDN)
            {
                string message = string.Format(Messages.Forest_AuthRestoreSubtree, subtree);
                await context.Messages.ReportAsync(message, severity.informational);
            }
        }

        return await ExecuteCommandAsync<authoritativeRestoreActionResult>(context, agentCommand);
    }

    public override Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
    {
        authoritativeRestoreActionConfig actionConfig = context.GetConfig<authoritativeRestoreActionConfig>();
        EnsureArg.IsNotNull(actionConfig, nameof(actionConfig));

        Logger.Info("Checking the AD auth restore action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

        // Uses the same GetAgentCommand as ExecuteAsync, so the condition check and the execution
        // agree; true only when a non-empty subtree list results.
        return Task.FromResult(GetAgentCommand(context, actionConfig) != null);
    }

    private authoritativeRestoreCommand GetAgentCommand(IJobActionContext context, authoritativeRestoreActionConfig actionConfig)
    {
        Logger.Debug($"actionConfig.completeAuthoritativeRestore: {actionConfig.completeAuthoritativeRestore}");

        string[] subtree = actionConfig.subtree;
        // A complete restore replaces the configured subtrees with the single default partition,
        // but only when backup info reports one; otherwise the configured list is kept.
        if (actionConfig.completeAuthoritativeRestore ?? false)
        {
            backupInfoCommandResult backupInfoResult = (context.JobContext.GetActionResult<backupInfoActionResult>() as agentActionResult)?.commandResult as backupInfoCommandResult;
            Logger.Debug("actionConfig.subtree = " + backupInfoResult?.defaultPartition);
            if (!string.IsNullOrEmpty(backupInfoResult?.defaultPartition))
            {
                subtree = new[] { backupInfoResult.defaultPartition };
            }
        }

        // Both a null and an empty array end up here and yield no command.
        if (!subtree?.Any() ?? true)
        {
            return null;
        }

        // A configured versionIncrement of 0 becomes 100000; any other value, e.g. 5000, is passed
        // through unchanged.
        return new authoritativeRestoreCommand
        {
            authoritativeSubtreeDN = subtree,
            authVersionIncrement = actionConfig.versionIncrement == 0L ? VERSION_INCREMENT : actionConfig.versionIncrement,
        };
    }
}

/*
 * Runs a SYSVOL restore on an agent as either authoritative or non-authoritative, depending on one
 * configuration flag. The same flag picks which informational job message is posted first and
 * becomes the only field of the command sent.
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

public sealed class AuthoritativeSysvolRestoreAction : AgentAction
{
	public AuthoritativeSysvolRestoreAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService) : base(logger, agentTaskService, requestService)
	{
	}

	public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
	{
		authoritativeSysvolRestoreActionConfig actionConfig = context.GetConfig<authoritativeSysvolRestoreActionConfig>();
		EnsureArg.IsNotNull(actionConfig, nameof(actionConfig));
		Logger.Info("Starting the authoritative sysvol restore action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);
		// The message is posted before the command runs, so the job log shows the chosen mode even
		// if the agent call fails.
		if (actionConfig.makeAuthoritative)
		{
			await context.Messages.ReportAsync(Messages.Forest_PerformingAuthSysvolRestore, severity.informational);
		}
		else
		{
			await context.Messages.ReportAsync(Messages.Forest_PerformingNonAuthSysvolRestore, severity.informational);
		}

		// makeAuthoritative is copied directly; nothing else from the configuration reaches the
		// agent.
		authoritativeSysvolRestoreCommand agentCommand = new authoritativeSysvolRestoreCommand
		{
			isSysvolAuthoritative = actionConfig.makeAuthoritative
		};

		// The agent result is read as the same result type the AD authoritative restore uses.
		return await ExecuteCommandAsync<authoritativeRestoreActionResult>(context, agentCommand);
	}
}

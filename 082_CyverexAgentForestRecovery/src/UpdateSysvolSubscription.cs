/*
 * Points the SYSVOL replication subscription at the local SYSVOL root, inside the action wrapper.
 * The path is the workflow's TargetSysvolPath when set, otherwise the root the replication service
 * reports. If both give null or empty, no update is made. The action returns GenericSuccess once
 * the wrapped work completes.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
	public class UpdateSysvolSubscription : AgentAction
	{
		public override AgentOp AgentOp => AgentOp.UpdateSysvolSubscription;

		public override string Name => Resources.Actions.ActionName_UpdateSysvolSubscription;

		private readonly IFileReplicationService fileReplicationService;

		public UpdateSysvolSubscription
		(
			ILog log,
			IFileReplicationService fileReplicationService) : base(log)
		{
			this.fileReplicationService = fileReplicationService;
		}

		public override async System.Threading.Tasks.Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
		{
			var ctx = (parameters as WorkflowContext)!;

			await InvokeActionAsync(() =>
			{			
				var updatedSysvolPath = fileReplicationService.GetSysvolRootPath();
				_log.Debug("SysVol root path registered by NetLogon: " + updatedSysvolPath);
				var targetSysvolPath = ctx.TargetSysvolPath ?? updatedSysvolPath;

				if (!string.IsNullOrEmpty(targetSysvolPath))
				{
					var res = fileReplicationService.UpdateSubscription(targetSysvolPath);
				}
			});

			return ActionResult.GenericSuccess;
		}
	}
}

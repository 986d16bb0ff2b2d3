/*
 * Turns Windows Update on or off according to the workflow's WindowsUpdateState, reporting an
 * informational message before calling the update service.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.Agent.ForestRecovery.Actions
{
	public class WindowsUpdate : AgentAction
	{
		private readonly RestoreConfig _config;
		private readonly IWUService _wuService;

		public override string Name => Resources.Actions.ActionName_WindowsUpdate;

		public override AgentOp AgentOp => AgentOp.WindowsUpdate;

		public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
		{
			// A parameters object that is not a WorkflowContext gives a null state. Like any value
			// other than disable or enable, it changes nothing, and the action still returns
			// GenericSuccess.
			var state = (parameters as WorkflowContext)?.WindowsUpdateState;
			await InvokeActionAsync(() =>
			{
				if (state == windowsUpdateState.disable)
				{
					// The message is reported before the service call, so it is sent even when
					// Disable throws.
					context.Report(string.Format(Messages.Action_DisableWindowsUpdate), Severity.Informational);
					//disable windows updates
					_wuService.Disable();
				}
				else if (state == windowsUpdateState.enable)
				{
					context.Report(string.Format(Messages.Action_EnableWindowsUpdate), Severity.Informational);
					//enable windows updates
					_wuService.Enable();
				}
			});

			return ActionResult.GenericSuccess;
		}

		public WindowsUpdate(ILog log,
			IWUService wuService,
			IOptions<RestoreConfig> options) : base(log)
		{
			_wuService = wuService;
			_config = options.Value;
		}
	}
}

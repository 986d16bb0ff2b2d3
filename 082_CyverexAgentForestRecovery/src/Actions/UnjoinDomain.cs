/*
 * Takes the machine out of its domain inside the base class's InvokeActionAsync. It calls
 * NetUnjoinDomain and then NetJoinDomain into the workgroup named WORKGROUP, both through the
 * injected INetApi32 wrapper.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Native;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Security.Native;
using log4net;
using System.ComponentModel;

namespace Cyverex.Agent.ForestRecovery.Actions
{
	public class UnjoinDomain : AgentAction
	{
		private IPowerShellEngine _powerShell;
		private INetApi32 _netApi32;

		public override string Name => "Unjoin Domain";

		public override AgentOp AgentOp => AgentOp.UnjoinDomain;

		public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters,
			IOperationContext context = null)
		{
			await InvokeActionAsync(() =>
			{
				// The unjoin result is only logged. Only the workgroup join result decides whether
				// a Win32Exception carrying that error code is thrown.
				var win32Result = _netApi32.NetUnjoinDomain(null, null, null, UnJoinOptions.NONE);
				_log.Debug($"NetApi32.NetUnjoinDomain Returns {win32Result}");
				// Null server, account and password arguments target the local machine with the
				// caller's credentials.
				win32Result = _netApi32.NetJoinDomain(null, "WORKGROUP", null, null, null, 
					JoinOptions.NETSETUP_DOMAIN_JOIN_IF_JOINED | JoinOptions.NETSETUP_JOIN_UNSECURE);
				_log.Debug($"NetApi32.NetJoinDomain('WORKGROUP')  Returns {win32Result}");

				if (win32Result != Win32Error.NO_ERROR)
					throw new Win32Exception((int)win32Result);
			});
			return ActionResult.GenericSuccess;
		}

		public UnjoinDomain(ILog log,
			IPowerShellEngine powerShell, 
			INetApi32 netApi32) : base(log)
		{
			_powerShell = powerShell;
			_netApi32 = netApi32;
		}
	}
}

using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;
using Microsoft.Extensions.Options;
using System;
using System.DirectoryServices;

namespace Cyverex.Agent.ForestRecovery
{	
	public class WaitNTDS : AgentAction
	{		
		public override AgentOp AgentOp => AgentOp.WaitNTDS;

		public override string Name => Resources.Actions.ActionName_WaitNTDS;

		private IPowerShellEngine _powerShell;
		protected RestoreConfig _restoreConfig;

		public override async System.Threading.Tasks.Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
		{
			// Stays GenericFailure if every attempt throws.
			SimpleActionResult result = ActionResult.GenericFailure;

			// An attempt count of 0 is treated as 1. The total timeout is multiplied by 1000 and
			// split evenly across attempts with integer division; for example, 60 over 10 attempts
			// gives 6000 ms between tries.
			var attemptsCount = _restoreConfig.WaitNTDSAttempts == 0 ? 1 : _restoreConfig.WaitNTDSAttempts;
			var pollingTimeout = _restoreConfig.WaitNTDSTimeout * 1000 / attemptsCount;

			await InvokeActionAsync(() =>
			{
				var attempt = 0;
				while (attempt++ < attemptsCount)
				{
					context.ThrowIfCancelled();
					CancellationToken.ThrowIfCancellationRequested();
					try
					{
						_log.Info($"Trying to connect to local ADDS. Attempt {attempt}");

						using var rootDSE = new DirectoryEntry("LDAP://127.0.0.1/rootDSE");
						var dsServiceName = $"LDAP://127.0.0.1/{rootDSE.Properties["dsServiceName"].Value}";

						using var serverConfig = new DirectoryEntry(dsServiceName);
						var serverName = $"LDAP://127.0.0.1/{rootDSE.Properties["serverName"].Value}";

						using var server = new DirectoryEntry(serverName);
						var dNSHostName = server.Properties["dNSHostName"].Value as string;

						_log.Info($"Connected to {dNSHostName}");

						context.Report(string.Format(Messages.Action_ActiveDirectoryStarted, Environment.MachineName), Severity.Success);
						result = ActionResult.GenericSuccess;
						break;
					}
					catch (Exception ex)
					{
						_log.Warn("Failed to connect to local ADDS", ex);
						// Returns early when the cancellation token fires. Unless the attempts are
						// used up, the next pass then throws at its cancellation check.
						CancellationToken.WaitHandle.WaitOne(pollingTimeout);						
					}
				}
			});

			return result;
		}
		public WaitNTDS(ILog log, IPowerShellEngine powerShell, IOptions<RestoreConfig> options) : base(log)
		{
			_powerShell = powerShell;
			_restoreConfig = options.Value;
		}
	}
}

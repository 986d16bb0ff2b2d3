/*
 * Makes sure the AD Domain Services Windows feature is installed, running PowerShell through the
 * injected engine. It first queries the feature and returns success at once if it is already
 * installed. Otherwise it installs the feature with management tools and maps the script's Success
 * and RestartNeeded properties onto the result. Both script calls turn the engine's last error
 * record into an exception so that their one-retry policies can react.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;
using Polly;
using System.Management.Automation;

namespace Cyverex.Agent.ForestRecovery.Actions
{
	public class InstallADDSFeature : AgentAction
	{
		private readonly IPowerShellEngine _powerShell;
		private readonly IRegistry _registry;

		public override AgentOp AgentOp => AgentOp.InstallADDSFeature;

		public override string Name => Resources.Actions.ActionName_InstallADDSFeature;

		public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
		{
			_powerShell.CancellationToken = CancellationToken;
			_powerShell.OperationContext = context;

			if (await IsInstalledFeatureAsync())
				return new WindowsFeatureActionResult(ExecutionResult.success); 

			// Any exception triggers exactly one retry, and a second failure propagates to the
			// caller.
			var retry = Policy.Handle<Exception>().RetryAsync(1);
			var psObj = await retry.ExecuteAsync(async () =>
			{
				var psObj = await _powerShell.InvokePSScriptAsync<PSObject>(@"
                    Import-Module ServerManager

                    Install-WindowsFeature -Name AD-Domain-Services -IncludeManagementTools 

                ", true);

				var error = _powerShell.GetErrors<ErrorRecord>().LastOrDefault();
				if (error?.Exception != null)
					throw error?.Exception;
				return psObj;
			});

			// A missing or non-bool Success counts as failure, and a reboot is flagged only when
			// RestartNeeded reads as the integer 2.
			var success = psObj?.Properties["Success"]?.Value as bool? ?? false;
			return new WindowsFeatureActionResult(success ? ExecutionResult.success : ExecutionResult.failure)
			{ rebootRequired = (psObj?.Properties["RestartNeeded"]?.Value as int? ?? 0) == 2 };
		}

		private async Task<bool> IsInstalledFeatureAsync()
		{
			//check installed feature
			var retry = Policy.Handle<Exception>(HandleException).RetryAsync(1);
			var psObj = await retry.ExecuteAsync(async () =>
			{
				var psObj = await _powerShell.InvokePSScriptAsync<PSObject>(@"
                    Import-Module ServerManager
                    Get-WindowsFeature -Name AD-Domain-Services
                ", true);

				var error = _powerShell.GetErrors<ErrorRecord>().LastOrDefault();
				if (error?.Exception != null)
					throw error?.Exception;
				return psObj;
			});

			var installed = psObj?.Properties["Installed"]?.Value as bool? ?? false;
			return installed;
		}

		private bool HandleException(Exception ex)
		{
			try
			{
				// A message containing the default KeyNotFoundException text causes the
				// ServerManager component cache key under HKLM to be deleted before the retry. A
				// failed delete is only logged.
				if (ex.Message.Contains(new KeyNotFoundException().Message))
				{
					_log.Debug("Deleting ServerComponentCache");
					_registry.LocalMachine.DeleteSubKeyTree(
						"SOFTWARE\\Microsoft\\ServerManager\\ServicingStorage\\ServerComponentCache", false);
				}
			}
			catch (Exception e)
			{
				_log.Warn("Failed to delete ServerComponentCache", e);
			}

			return true;
		}
		public InstallADDSFeature(ILog log,
			IPowerShellEngine powerShell,
			IRegistry registry) : base(log)
		{
			_powerShell = powerShell;
			_registry = registry;
		}
	}
}

/*
 * Runs AD replication with the workflow's replication partners through an embedded PowerShell
 * script, retrying until a run reports no failures. Partner short names go as JSON into a
 * temporary file. The file's path and the timeout settings are passed through process environment
 * variables, and the file is deleted after the retry loop.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using System.Reflection;
using log4net;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Cyverex.Agent.ForestRecovery.Utils;
using Cyverex.Agent.ForestRecovery.Resources;
using System.Management.Automation;

namespace Cyverex.Agent.ForestRecovery.Actions
{

	public class InitialReplication : AgentAction
	{
		private readonly IPowerShellEngine _powerShell;
		private readonly RestoreConfig _config;

		public override string Name => Resources.Actions.ActionName_InitialReplication;


		public override AgentOp AgentOp => AgentOp.InitialReplication;

		public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
		{
			// A parameters object that is not a WorkflowContext, or a null or empty partner list,
			// skips the action before any file is written.
			var replPartners = (parameters as WorkflowContext)?.ReplicationPartners;
			if (replPartners == null || !replPartners.Any())
				return new ActionResult(ExecutionResult.skipped);

			var fileName = Path.GetTempFileName();
			using (StreamWriter file = File.CreateText(fileName))
			{
				// Only the first dot-separated label of each partner is kept, so "dc1.corp.local"
				// is written as "dc1" inside a JSON array.
				await file.WriteAsync(JsonConvert.SerializeObject(
					replPartners.Select(a => a.Split('.').FirstOrDefault())));
			}
			_powerShell.CancellationToken = CancellationToken;
			_powerShell.OperationContext = context;

			var asm = Assembly.GetExecutingAssembly();
			var psScript = ResourceUtils.GetResourceAsString(asm, "PSScripts/InitialReplication.ps1");

			//set global environment variables
			Environment.SetEnvironmentVariable("RepadminTimeout", $"{_config.RepadminTimeout}");
			Environment.SetEnvironmentVariable("ShowReplTimeout", $"{_config.ShowReplTimeout}");
			Environment.SetEnvironmentVariable("ShowReplAttempts", $"{_config.ShowReplAttempts}");
			// These variables are process-wide, so they stay set after the action returns.
			Environment.SetEnvironmentVariable("ReplicationPartners", fileName);

			for (int attempt = 0; attempt < _config.ReplicationAttempts; attempt++)
			{
				context.ThrowIfCancelled();
				CancellationToken.ThrowIfCancellationRequested();

				var response = await _powerShell.InvokePSScriptAsync<PSObject[]>(psScript, true);
				// An attempt is clean only when no returned object has a non-null
				// ConsecutiveReplicationFailures value and the engine holds no error records.
				// Otherwise the loop waits ReplicationNextAttemptTimeout seconds (30 becomes 30000
				// ms), and the delay throws if cancelled.
				if (response.Where(a => a.Properties["ConsecutiveReplicationFailures"]?.Value != null).Count() == 0 &&
					_powerShell.GetErrors<ErrorRecord>().Count() == 0)
					break;

				await Task.Delay(_config.ReplicationNextAttemptTimeout * 1000, CancellationToken);
			}

			Cleanup(fileName);
			return ActionResult.GenericSuccess;
		}

		public InitialReplication(ILog log,
			IPowerShellEngine powerShell,
			IOptions<RestoreConfig> options) : base(log)
		{
			_powerShell = powerShell;
			_config = options.Value;
		}

		private void Cleanup(string tempFileName)
		{
			try { File.Delete(tempFileName); } catch (Exception ex)
			{
				_log.Warn($"Unable to delete file {tempFileName}", ex);
			}
		}
	}
}

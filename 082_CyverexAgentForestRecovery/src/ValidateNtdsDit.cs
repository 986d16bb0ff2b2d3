/*
 * Checks that the backed-up ntds.dit can be opened and searched with the DSInternals data store.
 * The database is opened from the backup's Active Directory folder, which also serves as its log
 * folder. When the names are given, it looks up the domain controller's computer account and its
 * DSA object by distinguished name. Any exception is logged and turned into a single failure
 * error; otherwise the action succeeds.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using DSInternals.Common.Data;
using DSInternals.DataStore;
using EnsureThat;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;

namespace Cyverex.Agent.ForestRecovery
{
	[Serializable]
	public class ValidateNtdsDit : AgentAction
	{
		public override AgentOp AgentOp => AgentOp.ValidateNtdsDit;

		public override string Name => Resources.Actions.ActionName_ValidateNtdsDit;

		public override IEnumerable<string> ArgumentNames => new[] { "InstallationMediaPath", "ComputerName", "DsaDn" };
				

		public override async System.Threading.Tasks.Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
		{
			var ctx = (parameters as WorkflowContext)!;
			EnsureArg.IsNotNullOrWhiteSpace(ctx.InstallationMediaPath, nameof(ctx.InstallationMediaPath));

			// Set inside the wrapped work on failure, then read afterwards to choose the result.
			string error = null;

			await InvokeActionAsync(() =>
			{
				var backupPath = ctx.InstallationMediaPath;
				var dit = Path.Combine(backupPath, "Active Directory", "ntds.dit");
				var dir = Path.Combine(backupPath, "Active Directory");
				var sys = Path.Combine(backupPath, "Registry", "SYSTEM");

				try
				{
					using var domainController = new DirectoryContext(dit, true, dir);
					using var directoryAgent = new DirectoryAgent(domainController, true);
					
					if (!string.IsNullOrEmpty(ctx.ComputerName))
					{
						// Computer accounts carry a trailing $ in their account name; for example,
						// DC01 becomes DC01$.
						var accountName = ctx.ComputerName + "$";
						context.Report(string.Format(Messages.Action_LookupDcSamAccount, accountName), Severity.Debug);
						var obj = directoryAgent.FindObject(accountName);
					}

					if (!string.IsNullOrEmpty(ctx.DsaDn))
					{
						context.Report(string.Format(Messages.Action_LookupNTDSSettings, ctx.DsaDn), Severity.Debug);
						var dsaDn = new DistinguishedName(ctx.DsaDn);
						var obj = directoryAgent.FindObject(dsaDn);
					}
				}
				catch (Exception e)
				{
					_log.Error(e);
					error = string.Format(Errors.FailedValidateNtdsDit, e.Message);
				}
			});

			var result = error == null 
				? ActionResult.GenericSuccess 
				: new ActionResult(ExecutionResult.failure) { Errors = new [] { new ExecutionError { message = error } } };

			return result;
		}
		public ValidateNtdsDit(ILog log) : base(log)
		{
			
		}
	}
}

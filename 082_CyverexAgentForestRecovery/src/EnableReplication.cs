/*
 * Restores replication by deleting every firewall rule whose name starts with DCDR-Block-, the set
 * that DisableReplication creates. The script runs through the injected PowerShell engine, and
 * then a success message naming this machine is reported.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class EnableReplication : AgentAction
    {
        private IPowerShellEngine _powerShell;

        #region AgentAction Members

        public override AgentOp AgentOp => AgentOp.EnableReplication;

        public override string Name => Resources.Actions.ActionName_EnableReplication;

        public EnableReplication(
            ILog log,
            IPowerShellEngine powerShell) : base(log)
        {
            _powerShell = powerShell;
        }

        public async override Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            // The action's cancellation token is copied to the engine before the script, so a
            // cancel can reach the removal.
            _powerShell.CancellationToken = CancellationToken;

            // Any rule with the prefix is removed, including rules not made by DisableReplication.
            // If no rule matches, the wildcard lookup passes nothing to Remove-NetFirewallRule.
            var useless = await _powerShell.InvokePSScriptAsync<dynamic>(@"
                Get-NetFirewallRule -Name DCDR-Block-* | Remove-NetFirewallRule
            ");

            // Sent once the script call returns, without checking how many rules were removed.
            context.Report(string.Format(Messages.Action_EnableReplication, Environment.MachineName), Severity.Success);

            return ActionResult.GenericSuccess;
        }

        #endregion AgentAction Members
    }
}

/*
 * Cuts this machine off from directory and file replication by creating Windows Firewall rules
 * that block lsass, DFSR and FRS traffic in both directions. The rules all share the DCDR-Block-
 * name prefix, and EnableReplication finds and removes them by that prefix. The PowerShell script
 * runs through the injected engine, and its output is discarded. After the script finishes, a
 * success message naming this machine is reported to the operation context.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class DisableReplication : AgentAction
    {
        private IPowerShellEngine _powerShell;

        #region AgentAction Members

        public override AgentOp AgentOp => AgentOp.DisableReplication;

        public override string Name => Resources.Actions.ActionName_DisableReplication;

        public DisableReplication(
            ILog log,
            IPowerShellEngine powerShell) : base(log)
        {
            _powerShell = powerShell;
        }

        public async override Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            // The action's cancellation token is copied to the engine first, so cancelling the
            // action can reach the script run.
            _powerShell.CancellationToken = CancellationToken;

            // The script can be re-run safely. It lists the rules that already carry the
            // DCDR-Block- prefix and creates only the missing ones among the six it knows:
            // lsass.exe, dfsrs.exe and ntfrs.exe, each blocked outbound and inbound for any port
            // and protocol. When none exist, the wildcard lookup returns nothing and all six are
            // created. It then turns back on any prefixed rule that has been disabled, and finally
            // prints each rule's name and enabled state as a string, which is ignored here.
            var useless = await _powerShell.InvokePSScriptAsync<string>(@"
                    $existingRules = (Get-NetFirewallRule -Name DCDR-Block-*).Name
                    if(!($existingRules -contains 'DCDR-Block-lsass-Out')){
                        $lsassOut = New-NetFirewallRule -Name DCDR-Block-lsass-Out -DisplayName 'Block lsass Outbound' -Direction Outbound -LocalPort Any -Protocol Any -Action Block -Program '%SystemRoot%\System32\lsass.exe'
                    } 

                    if(!($existingRules -contains 'DCDR-Block-lsass-In')){
                        $lsassIn  = New-NetFirewallRule -Name DCDR-Block-lsass-In  -DisplayName 'Block lsass Inbound'  -Direction Inbound  -LocalPort Any -Protocol Any -Action Block -Program '%SystemRoot%\System32\lsass.exe'
                    }

                    if(!($existingRules -contains 'DCDR-Block-DFSR-Out')){
                        $dfsrOut = New-NetFirewallRule -Name DCDR-Block-DFSR-Out -DisplayName 'Block DFSR Outbound' -Direction Outbound -LocalPort Any -Protocol Any -Action Block -Program '%SystemRoot%\System32\dfsrs.exe'
                    }

                    if(!($existingRules -contains 'DCDR-Block-DFSR-In')){
                        $dfsrIn  = New-NetFirewallRule -Name DCDR-Block-DFSR-In  -DisplayName 'Block DFSR Inbound'  -Direction Inbound  -LocalPort Any -Protocol Any -Action Block -Program '%SystemRoot%\System32\dfsrs.exe'
                    }

                    if(!($existingRules -contains 'DCDR-Block-FRS-Out')){
                        $frsOut = New-NetFirewallRule -Name DCDR-Block-FRS-Out -DisplayName 'Block FRS Outbound' -Direction Outbound -LocalPort Any -Protocol Any -Action Block -Program '%SystemRoot%\System32\ntfrs.exe'
                    }

                    if(!($existingRules -contains 'DCDR-Block-FRS-In')){
                        $frsIn =  New-NetFirewallRule -Name DCDR-Block-FRS-In  -DisplayName 'Block FRS Inbound'  -Direction Inbound  -LocalPort Any -Protocol Any -Action Block -Program '%SystemRoot%\System32\ntfrs.exe'
                    }

                    Get-NetFirewallRule -Name DCDR-Block-* | ? Enabled -ne 'True' | Set-NetFirewallRule -Enabled 'True'

                    Get-NetFirewallRule -Name DCDR-Block-* | select Name, Enabled | Out-String
                ");

            // The message is built from the machine name alone. It does not depend on the script's
            // output.
            context.Report(string.Format(Messages.Action_DisableReplication, Environment.MachineName), Severity.Success);

            return ActionResult.GenericSuccess;
        }

        #endregion AgentAction Members
    }
}

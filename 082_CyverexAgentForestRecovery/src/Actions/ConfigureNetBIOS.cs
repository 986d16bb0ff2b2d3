/*
 * Sets NetBIOS over TCP/IP and LLMNR on the local machine with one PowerShell script run through
 * the injected engine. The workflow's NetBIOSProtocol and LLMNRProtocol values are cast to int and
 * embedded in the script, where -1 leaves that protocol untouched. The NetBIOS value is written as
 * NetBiosOptions on every interface key under NetBT. The LLMNR value chooses between removing
 * EnableMulticast or setting it to 0 or 1 under the DNS client policy key. The engine's last error
 * is rethrown; otherwise a debug message is reported and generic success returned.
 */
using Cyverex.Agent.ForestRecovery.Common;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;

using log4net;

using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Actions
{
    public class ConfigureNetBIOS : AgentAction
    {
        private readonly IPowerShellEngine _powerShell;

        public ConfigureNetBIOS(ILog log, IPowerShellEngine powerShell) : base(log)
        {
            _powerShell= powerShell;
        }

        public override AgentOp AgentOp => AgentOp.ConfigureNetBIOS;

        public override string Name => Resources.Actions.ActionName_InstallDC;

        public async override Task<Contracts.ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var workflowContext = parameters as WorkflowContext;

            // The engine holds the token and context as its own state, so both must be set before
            // each script run.
            _powerShell.CancellationToken = CancellationToken;
            _powerShell.OperationContext = context;

            // Doubled braces emit literal PowerShell braces, while single braces insert C# values;
            // {-1} becomes -1 in the script.
            var response = await _powerShell.InvokePSScriptAsync<System.Management.Automation.PSObject>(
                $@"
                $ProgressPreference='SilentlyContinue'
                $stateNetBIOS={(int)workflowContext.NetBIOSProtocol}
                $stateLLMNR={(int)workflowContext.LLMNRProtocol}

                if($stateNetBIOS -ne {-1}){{
                     $NetBTRegKey = 'HKLM:\SYSTEM\CurrentControlSet\services\NetBT\Parameters\Interfaces'
                     Get-ChildItem $NetBTRegKey | Set-ItemProperty -Name NetBiosOptions -Value {(int)workflowContext.NetBIOSProtocol} -Verbose
                }}

                if($stateLLMNR -ne {-1}){{
                    $DNSClientRegKey='HKLM:\Software\policies\Microsoft\Windows NT\DNSClient'

                    switch($stateLLMNR){{
                        {(int)protocolState.@default} {{
                            if((Test-Path $DNSClientRegKey) -and (Get-ItemProperty -Path $DNSClientRegKey -Name EnableMulticast -ErrorAction SilentlyContinue)){{
                                Remove-ItemProperty  $DNSClientRegKey -Name EnableMulticast -ErrorAction SilentlyContinue
                            }}
                        }}

                        {(int)protocolState.disable} {{
                            if(!(Test-Path $DNSClientRegKey)){{
                                New-Item $DNSClientRegKey
                            }}
                            Set-ItemProperty -Path $DNSClientRegKey -Name EnableMulticast -Value 0
                        }}

                        {(int)protocolState.enable} {{
                            if(!(Test-Path $DNSClientRegKey)){{
                                New-Item $DNSClientRegKey
                            }}
                            Set-ItemProperty -Path $DNSClientRegKey -Name EnableMulticast -Value 1
                        }}

                    }}
                }}
            ");

            // Only the last recorded error is checked, so earlier non-terminating errors alone do
            // not fail the action.
            var error = _powerShell.GetErrors<System.Management.Automation.ErrorRecord>().LastOrDefault();

            if (error?.Exception != null)
            {
                // Rethrowing makes the action fail with the script's own exception.
                throw error?.Exception;
            }

            context.Report(
                string.Format(Messages.Action_DisableNetBIOS, System.Environment.MachineName)
                , Common.Contracts.Severity.Debug
            );

            return Contracts.ActionResult.GenericSuccess;
        }
    }
}

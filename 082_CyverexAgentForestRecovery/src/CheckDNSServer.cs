/*
 * Checks, as a workflow action, whether any configured DNS server answers. InvokeAsync takes the
 * addresses from the workflow context and passes them to CheckDnsServersAsync. That method first
 * makes sure the Test-DnsServer cmdlet exists, installing the DNS role and tools if needed, then
 * tests each usable address in turn through the injected PowerShell engine. The first success ends
 * the action; otherwise, or on an exception, it returns a failure with errors.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Extensions;
using log4net;
using Newtonsoft.Json.Linq;
using System.Management.Automation;
using System.Net;

namespace Cyverex.Agent.ForestRecovery
{
    public class CheckDNSServer : AgentAction
    {
        IPowerShellEngine _powerShell;
        public CheckDNSServer(ILog log, IPowerShellEngine powerShell) : base(log)
        {
            _powerShell = powerShell;
        }

        public override string Name => Resources.Actions.ActionName_CheckDNSServer;

        public override AgentOp AgentOp =>  AgentOp.CheckDNSServer;

        public override IEnumerable<string> ArgumentNames => new string[] { nameof(WorkflowContext.DNSServerIPAddresses) };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var workflowContext = parameters as WorkflowContext;
            // With no addresses there is nothing to test, so the action succeeds without running
            // any PowerShell.
            if (!workflowContext.DNSServerIPAddresses.IsNullOrEmpty())
            {
                //has ip addresses
                var result = await CheckDnsServersAsync(workflowContext.DNSServerIPAddresses, context);
                return result;
            }
            else
                return ActionResult.GenericSuccess;
        }

        private async Task<ActionResult> CheckDnsServersAsync(string[] dnsServerIPAddresses, IOperationContext context)
        {
            try
            {
                // Both scripts below use the same engine, so its cancellation token and operation
                // context are set once, before the first call.
                _powerShell.CancellationToken = CancellationToken;
                _powerShell.OperationContext = context;
                //check dns feature
                await _powerShell.InvokePSScriptAsync<PSObject>(@"
                        if(!(Get-Command -Name Test-DnsServer -ErrorAction Ignore)){
                            Write-Debug 'Installing DNS feature'
                            $ProgressPreference='SilentlyContinue'
                            Install-WindowsFeature DNS, RSAT-DNS-Server
                        }", true);

                foreach (var dnsServerIPAddress in dnsServerIPAddresses.Where(a=>IPAddress.TryParse(a,out var ip) && !IPAddress.IsLoopback(ip)))
                {
                    _log.Info(@"Checking DNS server: " + dnsServerIPAddress);
                    var output = await _powerShell.InvokePSScriptAsync<PSObject>($"Test-DnsServer -IPAddress {dnsServerIPAddress}", true);
                    // A failed Test-DnsServer run shows up as the engine's last error record, and
                    // throwing its exception jumps to the catch block, so later addresses are not
                    // tried.
                    var error = _powerShell.GetErrors<ErrorRecord>().LastOrDefault();
                    if (error?.Exception != null)
                        throw error?.Exception;
                    var outputResult = output?.Properties[nameof(DnsServerTestResult.Result)]?.Value;
                    _log.Info($@"DNS server test: {outputResult} Time: {output?.Properties["RoundTripTime"]?.Value}");
                    // The Result value is compared as text with the Success name; a missing output
                    // or property counts as not successful.
                    var success = outputResult?.ToString().Equals(nameof(DnsServerTestStatus.Success)) ?? false;
                    if (success)
                    {
                        context.Report(string.Format(Resources.Messages.Action_DNSServerAvailable,dnsServerIPAddress), Severity.Informational);
                        // One reachable server is enough, so the remaining addresses are not
                        // checked.
                        return new ActionResult(ExecutionResult.success);
                    }
                }

                //return error
                var errorMessage = string.Format(Resources.Messages.Action_DNSServerNotAvailable, dnsServerIPAddresses.ToJoinedString(", "));
                // Reached when no address succeeded, including when every entry was filtered out;
                // the message lists all entries, skipped ones too.
                var result = new ActionResult(ExecutionResult.failure);
                result.Errors = new ExecutionError[]
                   {
                new ExecutionError{message = errorMessage}
            };
                return result;
            }
            catch (Exception ex)
            {
                var dnsServerIPAddressesJoined = string.Join("; ",dnsServerIPAddresses);
                _log.Info(@"Failed to check DNS server: " + dnsServerIPAddressesJoined, ex);
                // The failure is logged and reported to the operation context as an error, and the
                // returned result carries the converted exception.
                context.Report(string.Format(Resources.Messages.Action_DNSServerFailedToConnect, dnsServerIPAddressesJoined, ex.Message), Severity.Error);
                var result = new ActionResult(ExecutionResult.failure);
                result.Errors = new ExecutionError[]
                   {
                ex.ToExecutionError()
                   };
                return result;
            }
        }
    }
}

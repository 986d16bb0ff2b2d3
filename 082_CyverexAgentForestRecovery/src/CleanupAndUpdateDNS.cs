/*
 * Removes DNS records for domain controllers dropped from the recovered forest, then clears the
 * local DNS server's cache and statistics. InvokeAsync writes the removed DCs, the removed IPs and
 * the restored-DC map as JSON to a temp file. It hands the operation context and cancellation
 * token to the PowerShell engine and waits for the DNS server through the base class. It then
 * extracts the DnsUtils module and runs CleanupAndUpdateDnsAsync under a Polly retry policy. The
 * temp file and the extracted module are both deleted in the finally block.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using log4net;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery
{
    public class CleanupAndUpdateDNS : UpdateDNSBase, IAgentAction
    {
        public override string Name => Resources.Actions.ActionName_CleanupAndUpdateDNS;

        public override AgentOp AgentOp => AgentOp.CleanupUpdateDNS;

        public override IEnumerable<string> ArgumentNames { get; } = new[] { nameof(WorkflowContext.RemovedDCs), nameof(WorkflowContext.RemovedIPs) };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;
            // Null inputs are replaced with empty collections, so the serialized JSON always
            // contains arrays and an object rather than nulls.
            var removedDCs = ctx.RemovedDCs ?? new string[0];
            var removedIPs = ctx.RemovedIPs ?? new string[0];
            var restoredDCMap = ctx.RestoredDCMap ?? new Dictionary<string, string>();

            // GetTempFileName creates an empty file and returns its path; the using block that
            // follows fills it.
            var fileName = Path.GetTempFileName();

            context.Report(string.Format(Resources.Messages.Action_DnsCleanupAndUpdateStarted, System.Environment.MachineName), Severity.Debug);
            // Disposing the writer flushes the JSON to disk before the PowerShell script reads the
            // file.
            using (var file = File.CreateText(fileName))
            {
                await file.WriteAsync(JsonConvert.SerializeObject(new { RemovedDCs = removedDCs, RemovedIPs = removedIPs, RestoredDCMap = restoredDCMap }));
            }

            // The engine receives the context and token before the wait, so
            // WaitingForDNSServerAsync and the script both run with them.
            _powerShell.OperationContext = context;
            _powerShell.CancellationToken = CancellationToken;
            await WaitingForDNSServerAsync();

            var modulePath = ExtractModule("DnsUtils");
            try
            {
                // RetryAsync(2) allows up to three attempts in total. Each attempt sets the
                // environment variable again and reruns the whole script.
                var policy = Policy.Handle<Exception>().RetryAsync(2);
                await policy.ExecuteAsync(async () =>
                {
                    return await CleanupAndUpdateDnsAsync(fileName, modulePath);
                });
                context.Report(string.Format(Resources.Messages.Action_DnsCleanupAndUpdateCompleted, System.Environment.MachineName), Severity.Debug);
                return ActionResult.GenericSuccess;
            }
            catch (Exception ex)
            {
                // After the last attempt fails, the exception message and its HResult become the
                // error code of a failure result.
                context.Report(string.Format(Resources.Messages.Action_DnsCleanupAndUpdateCompletedWithErrors, ex.Message), Severity.Error);
                return new ActionResult(ExecutionResult.failure)
                {
                    Errors = new[] { new ExecutionError { message = ex.Message, code = ex.HResult.ToString() } }
                };
            }
            finally
            {
                // The temp file and the extracted module are removed whether the script succeeded
                // or failed.
                Cleanup(fileName);
                Cleanup(modulePath);
            }
        }

        private async Task<string> CleanupAndUpdateDnsAsync(string fileName, string modulePath)
        {
            // The file path goes to the script through a process environment variable, which the
            // script reads as $env:RemovedObjectsFileName, so the data is never spliced into the
            // script text.
            Environment.SetEnvironmentVariable("RemovedObjectsFileName", fileName);
            // The script imports DNSServer and the extracted module, passes the three deserialized
            // collections to Remove-DnsDCRecords, and clears the DNS server cache and statistics.
            // With DebugPreference set to Continue, the final cache dump is written to the debug
            // stream.
            var psResult = await _powerShell.InvokePSScriptAsync<string>(@"
                    $ProgressPreference='SilentlyContinue'
                    $DebugPreference='Continue'
                    import-module DNSServer #-Verbose
                    import-module '" + modulePath?.Replace("'", "''") + @"'

                    $obj = Get-Content $env:RemovedObjectsFileName -Raw | ConvertFrom-Json

                    Remove-DnsDCRecords $obj.RemovedDCs $obj.RemovedIPs $obj.RestoredDCMap

                    Clear-DnsServerCache -Force
                    Clear-DnsServerStatistics -Force

                    Show-DnsServerCache | Out-String | Write-Debug
                ", true);
            return psResult;
        }

        public CleanupAndUpdateDNS(ILog log, IPowerShellEngine powerShell, IOptions<RestoreConfig> options) : base(log, powerShell, options)
        {
        }
    }
}

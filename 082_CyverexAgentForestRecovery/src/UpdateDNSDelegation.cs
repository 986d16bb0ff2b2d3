/*
 * Recreates DNS zone delegations after a restore by handing the requested delegations and the
 * restored name servers to a function from an embedded DnsUtils PowerShell module. The inputs are
 * written as JSON to a temporary file, and its path reaches the script through an environment
 * variable. The method then waits for the local DNS server, runs the update with retries and maps
 * the returned objects to DelegationResult records. The extracted module folder is removed in a
 * finally block whatever the outcome.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;
using EnsureThat;
using Newtonsoft.Json;
using Polly;
using System.Management.Automation;
using Microsoft.Extensions.Options;

namespace Cyverex.Agent.ForestRecovery;

public class UpdateDNSDelegation : UpdateDNSBase
{
    public override string Name => Resources.Actions.ActionName_UpdateDNSDelegation;

    public override AgentOp AgentOp => AgentOp.UpdateDNSDelegation;

    public override IEnumerable<string> ArgumentNames => new string[] { nameof(WorkflowContext.DnsZoneDelegations), nameof(WorkflowContext.RestoredDnsServers) };

    /// <summary>
    /// One delegation as reported by the script, filled from the script properties of the same
    /// names.
    /// </summary>
    public class DelegationResult
    {
        public string ZoneName;

        public string ChildZoneName;

        public string NameServer;


        public string IPAddress;
    }

    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        // A missing context or list becomes an empty array, so the script still runs with nothing
        // to delegate.
        var zones = (parameters as WorkflowContext)?.DnsZoneDelegations ?? new DnsZoneDelegation[0];

        var servers = (parameters as WorkflowContext)?.RestoredDnsServers ?? new HostAddress[0];

        var delegationResults = new List<DelegationResult>();

        var fileName = Path.GetTempFileName();

        using (StreamWriter file = File.CreateText(fileName))
        {
            // The restored servers become a map from host name to IP address; two servers with the
            // same host name make ToDictionary throw before any script runs.
            await file.WriteAsync(JsonConvert.SerializeObject(new
            {
                Delegations = zones.Select(a => new { a.zoneName, a.childZoneName, a.nameServer, a.ipAddress }),
                RestoredNameServers = servers.ToDictionary(k => k.hostName, v => v.ipAddress),
            }));
        }

        _powerShell.CancellationToken = this.CancellationToken;
        _powerShell.OperationContext = context;

        var modulePath = ExtractModule("DnsUtils");

        try
        {
            await WaitingForDNSServerAsync();

            // RetryAsync(2) allows two retries after the first failure, so the update runs at most
            // three times; the DNS wait is not repeated between them.
            var retryPolicy = Policy.Handle<Exception>()
                .RetryAsync(2);

            var result = await retryPolicy.ExecuteAsync(async () =>
            {
                var updateZonesResult = await UpdateDelegationAsync(fileName, modulePath);
                return updateZonesResult;
            });

            // A null result falls back to an empty array.
            return new ActionResult<DelegationResult[]>(result ?? delegationResults.ToArray());
        }
        finally
        {
            this.Cleanup(modulePath);
        }
    }

    private async Task<UpdateDNSDelegation.DelegationResult[]> UpdateDelegationAsync(string fileName, string modulePath)
    {
        // Set on each attempt, so the script reads the JSON path from $env:DnsDelegations.
        Environment.SetEnvironmentVariable("DnsDelegations", fileName);

        // Single quotes in the module path are doubled so the path stays valid inside the
        // single-quoted PowerShell string.
        var result = await _powerShell.InvokePSScriptAsync<PSObject[]>(
            $@"
                    $ProgressPreference='SilentlyContinue'
                    $DebugPreference='Continue'
                    import-module DNSServer #-Verbose
                    import-module '{modulePath.Replace("'", "''")}'

                    $obj = Get-Content $env:DnsDelegations -Raw | ConvertFrom-Json

                    Update-DnsDelegations $obj.Delegations $obj.RestoredNameServers
                ", true);

        _log.Debug($"Update Zone Delegation result {result}");

        // When this throws, the exception reaches the retry policy and the whole script runs
        // again.
        _powerShell.ThrowOnLastError();

        // ZoneName and ChildZoneName keep only string values, while NameServer and IPAddress use
        // ToString so non-string objects become text; a missing property yields null.
        return result?.Select(a => new DelegationResult()
        {
            ZoneName = a.Properties["ZoneName"]?.Value as string,
            ChildZoneName = a.Properties["ChildZoneName"]?.Value as string,
            NameServer = a.Properties["NameServer"]?.Value?.ToString(),
            IPAddress = a.Properties["IPAddress"]?.Value?.ToString(),
        })?.ToArray();
    }

    public UpdateDNSDelegation(ILog log, IPowerShellEngine powerShell, IOptions<RestoreConfig> options) : base(log, powerShell, options)
    {
    }
}

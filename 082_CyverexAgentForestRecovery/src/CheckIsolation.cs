/*
 * Tests name isolation by running Resolve-DnsName through the injected PowerShell engine and
 * failing the action when names that are expected not to resolve still return addresses.
 * InvokeAsync goes through the DNS names and then the NetBIOS names from the workflow context, and
 * calls ResolveNameAsync for each one against the context's DNS server addresses. A DNS name that
 * resolves becomes an error, and a NetBIOS name that resolves becomes a warning; either one makes
 * the result a failure. ResolveNameAsync catches its own exceptions and returns an empty array, so
 * a lookup that throws counts as not resolved.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Extensions;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery
{
    public class CheckIsolation : AgentAction, IAgentAction
    {
        private IPowerShellEngine _powerShell;

        public CheckIsolation(ILog log, IPowerShellEngine powerShell) : base(log)
        {
            _powerShell = powerShell;
        }

        public override string Name => Resources.Actions.ActionName_CheckIsolation;

        public override AgentOp AgentOp => AgentOp.CheckIsolation;

        /// <summary>
        /// These are the three context properties InvokeAsync reads: the servers to query and the
        /// two lists of names to test.
        /// </summary>
        public override IEnumerable<string> ArgumentNames { get; } = new[] { nameof(WorkflowContext.DNSServerIPAddresses), nameof(WorkflowContext.DNSNames), nameof(WorkflowContext.NetbiosNames) };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;
            // When both name lists are null or empty, no lookup runs and the action returns
            // generic success without logging or reporting anything.
            if (ctx.DNSNames?.Any() == true || ctx.NetbiosNames?.Any() == true)
            {
                try
                {
                    var dnsServers = ctx.DNSServerIPAddresses;
                    _log.Info($"Checking forest isolation. DNS servers: {dnsServers.ToJoinedString(", ")} DNS names: {ctx.DNSNames.ToJoinedString(", ")} Netbios names: {ctx.NetbiosNames.ToJoinedString(", ")}");
                    var errors = new List<ExecutionError>();
                    var warnings = new List<ExecutionError>();

                    if (ctx.DNSNames?.Any() == true)
                    {
                        foreach (var name in ctx.DNSNames)
                        {
                            // Passing true adds -DnsOnly, so only DNS answers can make this name
                            // resolve.
                            var ips = await ResolveNameAsync(dnsServers, name, true);
                            if (ips != null && ips.Any())
                            {
                                errors.Add(new ExecutionError { message = string.Format(Resources.Messages.Action_IsolationDnsNameResolved, name, string.Join(", ", ips)) });
                            }
                        }
                    }

                    if (ctx.NetbiosNames?.Any() == true)
                    {
                        foreach (var name in ctx.NetbiosNames)
                        {
                            // Passing false adds LLMNR and NetBIOS fallback, so a name can also
                            // count as resolved through those protocols and not only through DNS.
                            var ips = await ResolveNameAsync(dnsServers, name, false);
                            if (ips != null && ips.Any())
                            {
                                warnings.Add(new ExecutionError { message = string.Format(Resources.Messages.Action_IsolationNetbiosNameResolved, name, string.Join(", ", ips)) });
                            }
                        }
                    }

                    // A single hit of either kind is enough to fail. For example, zero DNS hits
                    // and one NetBIOS hit give a failure result that carries one warning.
                    var result = errors.Any() || warnings.Any() ? ExecutionResult.failure : ExecutionResult.success;
                    _log.Info($"Forest isolation result: {result}");
                    context.Report(Resources.Messages.Action_CheckIsolationCompleted, Severity.Debug);
                    return new ActionResult(result)
                    {
                        Errors = errors?.ToArray(),
                        Warnings = warnings.ToArray()
                    };
                }
                catch (Exception ex)
                {
                    _log.Info($"Failed to check DNS names", ex);
                    // An exception thrown outside ResolveNameAsync is reported to the operation
                    // context as a warning, but the returned result is still a failure that
                    // carries the converted exception.
                    context.Report(string.Format(Resources.Messages.Action_CheckIsolationFailed, ex.Message), Severity.Warning);
                    return new ActionResult(ExecutionResult.failure)
                    {
                        Errors = new[] { ex.ToExecutionError(false) },
                    };
                }
            }
            return ActionResult.GenericSuccess;
        }

        private async Task<string[]> ResolveNameAsync(string[] dnsServers, string name, bool dnsOnly)
        {
            try
            {
                _log.Info($"Checking DNS name {name} DNS Only: {dnsOnly} Server: {dnsServers.ToJoinedString(", ")}");
                // Single quotes are doubled so the name stays one single-quoted PowerShell
                // literal. For example, O'Brien becomes 'O''Brien'.
                var script = $"Resolve-DnsName -Name '{name?.Replace("'", "''")}'";
                // When no servers are given, no -Server argument is added and the cmdlet uses the
                // machine's own resolver settings.
                if (!dnsServers.IsNullOrEmpty())
                {
                    script += $" -Server {dnsServers.Select(s => s?.Replace("'", "''")).ToFormattedString("'{0}'")}";
                }
                script += !dnsOnly ? " -LlmnrFallback -NetbiosFallback" : " -DnsOnly";
                var result = await _powerShell.InvokePSScriptAsync<PSObject[]>(script, true);

                // A null result or an empty result both mean the name did not resolve.
                if (result is null || !result.Any())
                {
                    return Array.Empty<string>();
                }

                var ips = new List<string>();
                foreach (var item in result)
                {
                    // Each record's values are read by property name. A record that has no
                    // IP4Address property gives null and is skipped.
                    var resolvedName = item?.Properties[nameof(ServiceModel.DnsRecord.Name)]?.Value?.ToString();
                    var resolveAddress = item?.Properties[nameof(ServiceModel.DnsRecord.IP4Address)]?.Value?.ToString();
                    _log.Info($"Resolved DNS name: {resolvedName} Address: {resolveAddress}");
                    if (!string.IsNullOrEmpty(resolveAddress) && resolveAddress != "127.0.0.200")
                    {
                        ips.Add(resolveAddress);
                    }
                }
                return ips.ToArray();
            }
            catch (Exception ex)
            {
                // The failure is only logged, and control falls through to the empty-array return.
                _log.Info($"Failed to check DNS name: {name}", ex);
            }
            return Array.Empty<string>();
        }
    }
}

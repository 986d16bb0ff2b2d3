/*
 * Finds a reachable domain controller for a named domain. It runs an ActiveDirectory PowerShell
 * script that clears the DNS client cache and then calls Get-ADDomainController with -Discover,
 * wrapping the call in a Polly retry policy. After each attempt the policy reads the engine's
 * error list, so a null result or any recorded error starts another try after a fixed delay. Each
 * attempt reports its errors to the operation context as warnings. HostName and IPv4Address are
 * copied from the final object into the returned result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using log4net;
using Microsoft.Extensions.Options;
using Polly;

namespace Cyverex.Agent.ForestRecovery.Services
{
    /// <summary>
    /// The DcDiscoverService wraps the Get-ADDomainController PowerShell cmdlet
    /// This is used to discover the connected domain controller
    /// </summary>
    public class DcDiscoverService : IDcDiscoverService
    {
        private readonly RestoreConfig _restoreConfig;
        private readonly ILog _log;
        private readonly IPowerShellEngine _powerShell;

        /// <summary>
        /// DcDiscoverService Constructor
        /// </summary>
        public DcDiscoverService(ILog log, IPowerShellEngine powerShell, IOptions<RestoreConfig> options)
        {
            _log = log;
            _powerShell = powerShell;
            _restoreConfig = options.Value;
        }

        public async Task<DcDiscoverResult> WaitForDCAvailableAsync(string domainName, IOperationContext context,
            CancellationToken cancellationToken)
        {
            var dcDiscoverResult = new DcDiscoverResult();
            // The script call below takes no token, so cancellation reaches the engine only
            // through this property, set before any attempt runs.
            _powerShell.CancellationToken = cancellationToken;
            var pol = Policy.HandleResult<PSObject>(psObj =>
            {
                if (psObj != null)
                {
                    // A null error list, like an empty one, counts as success and stops retrying.
                    IEnumerable<ErrorRecord>? errors = _powerShell.GetErrors<ErrorRecord>();
                    if (errors == null)
                    {
                        return false;  // errors is null no retry need
                    }

                    return errors.Any();  // Has errors try again
                }

                // No result, retry.
                return true;
            }).WaitAndRetryAsync(_restoreConfig.DCPromoDiscoverDomainAttemts,
                attempt => TimeSpan.FromSeconds(_restoreConfig.DCPromoDiscoverDomainNextAttemptTimeout),
                (result, span) => _log.Info($"Retrying Discover Domain {domainName} in {span}"));

            _log.Info($"Discover Domain {domainName}");

            // The attempt count is the number of retries, so there can be one more execution than
            // that. For example, 3 retries with a 10-second delay gives at most 4 runs and 30
            // seconds of waiting. When retries run out, the last result is returned even if it is
            // null or had errors.
            PSObject psObj = await pol.ExecuteAsync(async () =>
            {
                // Single quotes in the domain name are doubled so the name stays inside the
                // PowerShell single-quoted literal. A null name becomes an empty string.
                var result =
                    await _powerShell.InvokePSScriptAsync<PSObject>(
                        @"
                        import-module ActiveDirectory

                        Clear-DnsClientCache

                        Get-ADDomainController -Discover -Domain '" + domainName?.Replace("'", "''") + @"' -Force
                    ", true);

                // Errors is replaced on every attempt, so the returned result holds only the last
                // attempt's errors.
                dcDiscoverResult.Errors =
                    _powerShell.GetErrors<ErrorRecord>().Select((err) => err.ToString()).ToArray();
                if (dcDiscoverResult.Errors.Any())
                {
                    foreach (var err in dcDiscoverResult.Errors)
                    {
                        context?.Report(err, Severity.Warning);
                    }
                }

                return result;
            });

            // If discovery never produced an object, HostName and IPv4Address stay unset and only
            // Errors carries information.
            if (psObj != null)
            {
                dcDiscoverResult.HostName = psObj.Properties["HostName"]?.Value?.ToString();
                dcDiscoverResult.IPv4Address = psObj.Properties["IPv4Address"]?.Value?.ToString();
                _log.Info(
                    $"Discovered Domain Controller: {dcDiscoverResult.HostName} {dcDiscoverResult.IPv4Address}");
            }

            return dcDiscoverResult;
        }
    }
}

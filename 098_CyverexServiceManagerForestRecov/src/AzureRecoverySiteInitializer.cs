/*
 * Starts Azure Relay listeners for the configured recovery sites without holding up
 * initialization. PostInitializeAsync loads the sites and keeps the non-null relay connection
 * strings. It hands them to a background task that registers each string as a URL prefix on the
 * shared relay options. Strings that fail are retried every five minutes until all have started or
 * 24 hours have passed. The shared access key is masked in every log line that names a connection
 * string.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Azure.Relay.AspNetCore;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public sealed class AzureRecoverySiteInitializer : IInitializationTask
    {
        private readonly ILog _logger;
        private readonly IRequestService _requestService;
        private readonly IOptions<AzureRelayOptions> _relayOptions;
        /// <summary>
        /// Pause between retry rounds for relays that could not be started yet.
        /// </summary>
        private readonly TimeSpan StartUnavailableRelaysDelay = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Total retry window, counted from the end of the first attempt; with the 5-minute delay
        /// this allows roughly 288 further rounds.
        /// </summary>
        private readonly TimeSpan StartUnavailableRelaysTimeout = TimeSpan.FromHours(24);

        public AzureRecoverySiteInitializer(
            ILog logger,
            IRequestService requestService,
            IOptions<AzureRelayOptions> relayOptions)
        {
            _logger = logger;
            _relayOptions = relayOptions;
            _requestService = requestService;
        }

        public async Task PostInitializeAsync()
        {
            await ListenRelays();
        }

        private async Task ListenRelays()
        {
            var sites = await _requestService.SearchAllAsync<ServiceManager.Schema.Contracts.Models.Configuration.azureRecoverySite>(GraphPath.RecoverySites);

            // The count includes sites that have no connection string, so it can exceed the number
            // of listeners actually attempted.
            _logger.Info($"Starting {sites.Count} relay listeners");

            List<string> connStrings = sites
                .Select(x => x.relayConnectionString)
                .Where(x => x != null)
                .ToList();

            // The task is discarded, so PostInitializeAsync returns before any listener has
            // started, and failures never reach the caller.
            _ = Task.Run(async () => { await ListenRelays(connStrings); });
        }

        private async Task ListenRelays(List<string> connectionStrings)
        {
            try
            {
                connectionStrings = await TryListenRelays(connectionStrings);

                DateTime startedAt = DateTime.UtcNow;
                // Stops as soon as every string has started or the window has elapsed; each round
                // retries only the strings that failed in the previous one.
                while (connectionStrings.Any() && (DateTime.UtcNow.Subtract(startedAt) < StartUnavailableRelaysTimeout))
                {
                    await Task.Delay(StartUnavailableRelaysDelay);
                    connectionStrings = await TryListenRelays(connectionStrings);
                }

                if (connectionStrings.Any())
                {
                    _logger.Error($"Timeout occurred waiting for relays to be available");
                }
            }
            catch { }
        }

        private async Task<List<string>> TryListenRelays(List<string> connectionStrings)
        {
            // Works on a copy so that removing started strings does not alter the list being
            // enumerated; with a duplicate string, each success removes one occurrence.
            List<string> notStarted = new List<string>(connectionStrings);
            foreach (var connString in connectionStrings)
            {
                try
                {
                    await _relayOptions.Value.UrlPrefixes.AddAsync(connString);
                    notStarted.Remove(connString);
                    _logger.Error($"Relay listener started: {RedactSecret(connString)}");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to start relay listener {RedactSecret(connString)}", ex);
                }
            }
            return notStarted;
        }

        private static string RedactSecret(string connectionString)
        {
            // Null becomes an empty string. In "SharedAccessKeyName=n;SharedAccessKey=abc" only
            // the key value becomes "***", because the pattern needs "=" directly after
            // SharedAccessKey, and case is ignored.
            return Regex.Replace(connectionString ?? string.Empty, "SharedAccessKey=[^;]*", "SharedAccessKey=***", RegexOptions.IgnoreCase);
        }
    }
}

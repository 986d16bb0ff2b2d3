/*
 * Runs at service startup. Initialization applies the cloud network settings, and
 * post-initialization starts relay listeners for each stored cloud recovery site that has a relay
 * connection string. Listening runs on a background task, so startup does not wait on it.
 * Connection strings that fail are retried every five minutes for up to 24 hours, and shared
 * access secrets are masked before any connection string is logged.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Azure.Relay.AspNetCore;

namespace Cyverex.ServiceManager.Cloud;

public sealed class CloudRecoverySiteInitializer : IInitializationTask
{
	readonly ILog _logger;
	readonly IRequestService _requestService;
	readonly IOptions<CloudRelayOptions> _relayOptions;
	readonly IUpdateCloudNetworkSettings _updateNetworkSettings;
	readonly TimeSpan StartUnavailableRelaysDelay = TimeSpan.FromMinutes(5);
	readonly TimeSpan StartUnavailableRelaysTimeout = TimeSpan.FromHours(24);

	public CloudRecoverySiteInitializer
	(
		ILog logger,
		IRequestService requestService,
		IUpdateCloudNetworkSettings updateNetworkSettings,
		IOptions<CloudRelayOptions> relayOptions
	)
	{
		_logger = logger;
		_relayOptions = relayOptions;
		_requestService = requestService;
		_updateNetworkSettings = updateNetworkSettings;
	}

	public Task InitializeAsync()
	{
		_updateNetworkSettings.UpdateNetworkSettings();
		return Task.CompletedTask;
	}

	public async Task PostInitializeAsync()
	{
		await ListenRelays();
	}

	private async Task ListenRelays()
	{
		// The logged count covers all recovery sites, including those with no connection string.
		var recoverySites = await _requestService.SearchAllAsync<cloudRecoverySite>(GraphPath.RecoverySites);
		_logger.Info($"Starting {recoverySites.Count} relay listeners");

		var connStrings = recoverySites
			.Select(x => x.relayConnectionString)
			.Where(x => x != null)
			.ToList();
		// The result is discarded, so post-initialization returns without waiting for any relay to
		// start.
		_ = Task.Run(async () =>
		{
			await ListenRelays(connStrings);
		});
	}

	private async Task ListenRelays(List<string> connectionStrings)
	{
		try
		{
			// The first attempt runs at once; the 24-hour window starts after it, and each retry
			// handles only the strings that failed the previous pass.
			connectionStrings = await TryListenRelays(connectionStrings);
			var startedAt = DateTime.UtcNow;
			while (connectionStrings.Any() && DateTime.UtcNow.Subtract(startedAt) < StartUnavailableRelaysTimeout)
			{
				await Task.Delay(StartUnavailableRelaysDelay);
				connectionStrings = await TryListenRelays(connectionStrings);
			}
			if (connectionStrings.Any())
			{
				_logger.Error("Timeout occurred waiting for relays to be available");
			}
		}
		catch { }
	}

	private async Task<List<string>> TryListenRelays(List<string> connectionStrings)
	{
		// The copy lets started strings be removed while the original list is enumerated, so only
		// the failed ones are returned.
		var notStarted = new List<string>(connectionStrings);
		foreach (var connString in connectionStrings)
		{
			try
			{
				// Each connection string is added as a URL prefix on the relay server options,
				// which starts that listener.
				await _relayOptions.Value.UrlPrefixes.AddAsync(connString);
				notStarted.Remove(connString);
				_logger.Info("Relay listener started: " + MaskSecrets(connString));
			}
			catch (Exception exc)
			{
				_logger.Error("Failed to start relay listener " + MaskSecrets(connString), exc);
			}
		}

		return notStarted;
	}

	private static string MaskSecrets(string connectionString)
	{
		// Replaces any SharedAccessKey or SharedAccessSignature value up to the next semicolon
		// with ***, ignoring case; null becomes empty.
		// "Endpoint=e;SharedAccessKeyName=n;SharedAccessKey=abc" becomes
		// "Endpoint=e;SharedAccessKeyName=n;SharedAccessKey=***", because "Name" follows the key
		// name rather than "=".
		return Regex.Replace(connectionString ?? string.Empty, "(SharedAccessKey|SharedAccessSignature)\\s*=[^;]*", "$1=***", RegexOptions.IgnoreCase);
	}
}

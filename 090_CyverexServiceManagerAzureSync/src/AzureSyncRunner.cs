using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.AzureSync;

/// <summary>
/// Azure environment synchronization service.
/// </summary>
public class AzureSyncRunner : IAzureSyncRunner
{
    /// <summary>
    /// Logger service.
    /// </summary>
    private readonly ILog logger;

    /// <summary>
    /// Cloud synchronization service.
    /// </summary>
    private readonly IAzureCloudSyncService cloudSyncService;

    /// <summary>
    /// Service settings.
    /// </summary>
    private readonly AzureSyncSettings settings;

    /// <summary>
    /// AD connect service.
    /// </summary>
    private readonly IAzureADConnectService azureADConnectService;

    /// <summary>
    /// Management systems.
    /// </summary>
    private readonly IManagementSystems managementSystems;

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="azureADConnectService">AD synchronization service.</param>
    /// <param name="cloudSyncService">Cloud sync service.</param>
    /// <param name="managementSystems">Management systems service.</param>
    /// <param name="settings">Service settings.</param>
    /// <param name="logger">Logger service.</param>
    public AzureSyncRunner(
        IAzureADConnectService azureADConnectService,
        IAzureCloudSyncService cloudSyncService,
        IManagementSystems managementSystems,
        IOptions<AzureSyncSettings>? settings,
        ILog logger)
    {
        this.logger = logger;

        this.azureADConnectService = azureADConnectService;
        this.cloudSyncService = cloudSyncService;
        this.managementSystems = managementSystems;
        this.settings = settings?.Value ?? new();
    }

    /// <inheritdoc/>
    public TimeSpan SyncTimeout => settings.SyncWaitTimeout;

    /// <inheritdoc/>
    public async Task StartDomainSyncAsync(
        IEnumerable<string> domainIds,
        IActionMessages messages)
    {
        // Exclude sparse items
        domainIds = domainIds
            .Where(p => !p.IsEmpty())
            .Distinct();

        // Any re-enumerates the deferred query; with nothing left the method returns without
        // contacting either sync service.
        if (!domainIds.Any())
        {
            return;
        }

        // Check for domain
        List<Schema.Contracts.Models.GraphObject> domains = new();
        foreach (string id in domainIds)
        {
            var domain = await managementSystems.TryGetSystemAsync(id);

            // A domain qualifies only when it exists, has a non empty name and has a domainSid
            // value; the "== true" keeps a null domain out.
            if (!domain?.GetName().IsEmpty() == true &&
                !domain.IsNullValue("domainSid"))
            {
                // Item qualifies, add it
                domains.Add(domain);
            }
        }

        // Is there at least on remained
        if (!domains.Any())
        {
            return;
        }

        // Execute cloud sync
        var started = await cloudSyncService
            .StartDomainSyncAsync(domains, messages);

        // Get remained items
        domains = domains.Except(started).ToList();

        // Execute AD Connect sync
        if (domains.Any())
        {
            // AD Connect sync is attempted only for domains cloud sync did not start, so no domain
            // is started by both services.
            var started2 = await azureADConnectService
                .StartDomainSyncAsync(domains, messages);

            // Combine results
            _ = started.Concat(started2).ToArray();
        }
    }
}

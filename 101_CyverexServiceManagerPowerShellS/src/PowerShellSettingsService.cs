/*
 * Keeps a single PowerShell settings record in the service-settings store and caches it in an
 * AsyncLazy. CreateSettingsAsync is the one loader: it reads the record, backfills a missing
 * useTrustedHosts flag, or creates the record with defaults when none exists. It runs at
 * initialization, on the first read after each cache reset, and during a reset. Writes go through
 * UpdateStoredSettingAsync, and ReloadAsync then installs a fresh lazy so the next GetSettingAsync
 * reads the store again.
 */
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.VisualStudio.Threading;
using log4net;

namespace Cyverex.ServiceManager.PowerShell.Settings;

/// <summary>
///     Defines the PowerShell settings services.
/// </summary>
public class PowerShellSettingsService : IPowerShellSettingsService, IInitializationTask
{
    private const string SettingsId = "5FDB2CBF-3AC6-4BB3-A493-6E6E8B0C1EE2";

    private readonly ILog _log;
    private readonly IRequestService _requestService;
    /// <summary>
    /// Not readonly because ReloadAsync replaces it. Callers reading the same instance share one
    /// load and receive the same object.
    /// </summary>
    private AsyncLazy<powerShellSettings> _currentSettings;

    /// <summary>
    ///     Initializes a new instance of the <see cref="PowerShellSettingsService" /> class.
    /// </summary>
    /// <param name="requestService">The request service.</param>
    /// <param name="log">The service logger.</param>
    public PowerShellSettingsService(IRequestService requestService, ILog log)
    {
        _requestService = requestService;
        _log = log;
        _currentSettings = new AsyncLazy<powerShellSettings>(CreateSettingsAsync);
    }

    /// <inheritdoc />
    public async Task ReconfigureAsync(powerShellSettings newSettings)
    {
        // Storing first matters: a reload before the write could rebuild the cache from the old
        // record.
        await UpdateStoredSettingAsync(newSettings);
        await ReloadAsync();
    }

    /// <inheritdoc />
    public Task ReloadAsync()
    {
        // Nothing is read here; the load is deferred until the next GetSettingAsync.
        _currentSettings = new AsyncLazy<powerShellSettings>(CreateSettingsAsync);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task CheckConnectionAsync(int timeout)
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc />
    public async Task<powerShellSettings?> GetSettingAsync()
    {
        // Yields null if the load failed, and that null stays cached until the next ReloadAsync.
        return await _currentSettings.GetValueAsync();
    }


    /// <inheritdoc />
    public Task InitializeAsync()
    {
        // Runs the loader directly rather than through the cache, so the record exists or is
        // created at startup, while the cache still loads on first read.
        return CreateSettingsAsync();
    }

    /// <inheritdoc />
    public async Task<powerShellSettings?> ResetSettingsAsync()
    {
        // With the record deleted, CreateSettingsAsync below is meant to take its path that
        // creates the defaults.
        await _requestService.DeleteAsync([GraphPath.ServiceSettings, SettingsId]);

        // The result is dropped; the defaults are read again through the fresh cache by the return
        // below.
        _ = await CreateSettingsAsync();
        await ReloadAsync();

        return await GetSettingAsync();
    }


    private async Task UpdateStoredSettingAsync(powerShellSettings settings)
    {
        await _requestService.UpdateAsync([GraphPath.ServiceSettings, SettingsId], settings);
    }

    private async Task<powerShellSettings?> ReadSettingAsync()
    {
        var stored = await _requestService.TryGetAsync([GraphPath.ServiceSettings, SettingsId]);
        // Null when TryGetAsync finds no record.
        return stored?.ToDerivedType<powerShellSettings>();
    }

    private async Task<powerShellSettings?> CreateSettingsAsync()
    {
        try
        {
            var settings = await ReadSettingAsync();

            if (settings != null)
            {
                // An existing record without the flag gets true, matching the default below, and
                // is written back once.
                if (settings.onPremSettings.useTrustedHosts == null)
                {
                    settings.onPremSettings.useTrustedHosts = true;
                    await UpdateStoredSettingAsync(settings);
                }

                return settings;
            }

            settings = new powerShellSettings
            {
                id = SettingsId,
                name = Resources.Messages.PowerShell_SettingName,
                description = Resources.Messages.PowerShell_SettingDescription,
                onPremSettings =
                    new onPremSettings
                    {
                        objectName = "On-Premises",
                        port = null,
                        openTimeout = 5,
                        idleTimeout = 900,
                        operationTimeout = 180,
                        maxConnectionRetryCount = 5,
                        authentication = authMode.Default,
                        useSSL = false,
                        skipCACheck = false,
                        skipCNCheck = false,
                        skipRevocationCheck = false,
                        includePortInSPN = false,
                        useTrustedHosts = true
                    },
                cloudSettings = new cloudSettings
                {
                    objectName = "Cloud",
                    openTimeoutCloud = 15,
                    operationTimeoutCloud = 300,
                    maxConnectionRetryCountCloud = 5,
                    idleTimeoutCloud = 60
                }
            };

            // After creating the record, it is re-read so the caller gets the form the store
            // returns.
            await _requestService.CreateAsync(GraphPath.Build(GraphPath.ServiceSettings, SettingsId), settings, ExecutionFlow.FailFast);

            return await ReadSettingAsync();
        }
        catch (Exception ex)
        {
            // Any failure, whether reading, updating or creating, is logged and turned into a null
            // result.
            _log.Warn("Failed to create storage settings:", ex);
            return null;
        }
    }
}

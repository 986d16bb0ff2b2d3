/*
 * Keeps the service's network settings record, stored under a fixed id below the service-settings
 * graph path, in memory and applies its proxy settings to the whole process. The constructor
 * creates one HttpProxy and sets it both as HttpClient.DefaultProxy and as the Azure Relay
 * options' proxy. Later reconfiguration changes that same instance and assigns it again.
 * InitializeAsync reads the record, creates a default one if none exists, and then calls
 * ReconfigureAsync, which reads it again and updates the proxy.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Azure.Relay.AspNetCore;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http;

namespace Cyverex.ServiceManager.Service;

public partial class NetworkSettingsService : INetworkSettingsService, IHttpClientSettings, IInitializationTask
{
    /// <summary>
    /// Fixed id, so reading and creating address the same record, whose path is built once below.
    /// </summary>
    private const string NetworkSettingsId = "88C035A4-0E02-498C-9118-C9689B2F3E83";

    private static readonly string settingPath = GraphPath.Build(
        GraphPath.ServiceSettings, NetworkSettingsId);

    private readonly log4net.ILog log;
    private readonly IRequestService requestService;
    private readonly ISystemEnvironment systemEnvironment;
    private readonly IOptions<CloudRelayOptions> relayOptions;
    private readonly HttpProxy proxy;
    private networkSettings? settings;

    public NetworkSettingsService(
        ISystemEnvironment systemEnvironment,
        IRequestService requestService,
        IOptions<CloudRelayOptions> relayOptions,
        log4net.ILog log)
    {
        this.log = log;
        this.requestService = requestService;
        this.systemEnvironment = systemEnvironment;
        this.relayOptions = relayOptions;
        this.proxy = new HttpProxy(log);

        // The proxy is applied before any settings are loaded and is reconfigured once
        // ReconfigureAsync runs.
        SetProxy(this.proxy);
    }

    private void SetProxy(IWebProxy proxy)
    {
        HttpClient.DefaultProxy = proxy;
        this.relayOptions.Value.Proxy = proxy;
    }

    public bool IsMaintenanceCompatible => true;

    public networkSettings Settings => this.settings;

    public TimeSpan? GetClientTimeout()
    {
        // A missing record or a stored timeout of 0 gives null; a stored 300 gives a 5-minute
        // TimeSpan.
        if (this.settings is not null && this.settings.httpClientTimeout != 0)
        {
            return TimeSpan.FromSeconds(this.settings.httpClientTimeout);
        }

        return null;
    }

    public IWebProxy GetProxy() => this.proxy;

    public async Task ReconfigureAsync()
    {
        this.settings = await ReadSettingAsync();
        // Settings may still be null here, in which case null is passed to Reconfigure.
        this.proxy.Reconfigure(this.settings?.httpProxySettings);
        SetProxy(this.proxy);
    }

    public async Task CheckProxyAsync(proxySettings? proxySettings)
    {
        // A separate instance is used, so checking candidate settings leaves the shared proxy
        // unchanged.
        var proxy = new HttpProxy(log);

        await proxy.CheckAsync(proxySettings);
    }

    public async Task InitializeAsync()
    {
        // ReconfigureAsync reads the record again and replaces this value.
        this.settings = await ReadSettingAsync() ??
                        await CreateSettingAsync();

        await ReconfigureAsync();
    }

    public Task<networkSettings?> ReadSettingAsync()
    {
        return requestService.TryGetAsync<networkSettings>(settingPath);
    }

    private async Task<networkSettings> CreateSettingAsync()
    {
        var networkSettings = new networkSettings
        {
            name = Messages.Network_SettingsName,
            description = Messages.Network_SettingsDescription,
            categories = new[] 
            { 
                new objectCategory 
                {
                    name = "ServiceSettingType", 
                    value = "System" 
                }
            },
            id = NetworkSettingsId,
            disabled = false,
            publicHostName = this.systemEnvironment.HostName,
            
            httpClientTimeout = 300,
            httpClientMaxRetries = 10,
            httpClientRetryNetworkTimeout = 300,

            version = 0
        };

        return await this.requestService.CreateAsync<networkSettings>(
            GraphPath.ServiceSettings, networkSettings);
    }
}

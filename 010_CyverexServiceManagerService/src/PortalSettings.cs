/*
 * Builds the admin portal base URI from network settings, falling back step by step to a default
 * form. It then optionally swaps the host for the external host from the proxy URI service.
 */
namespace Cyverex.ServiceManager.Service;

using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Authorization.Extensions;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;

public class PortalSettings : IAdminPortalSettings
{
    private const string DefHost = "localhost";

    private readonly IProxyUriService proxyUriService;
    private readonly ISystemEnvironment systemEnvironment;
    private readonly INetworkSettingsService networkSettingsService;

    public PortalSettings(
        ILog logger,
        ISystemEnvironment systemEnvironment,
        INetworkSettingsService networkSettingsService,
        IProxyUriService proxyUriService)
    {
        this.proxyUriService = proxyUriService;
        this.systemEnvironment = systemEnvironment;
        this.networkSettingsService = networkSettingsService;
    }

    public string GetBasePortalUri()
    {
        // use alternate public host if configured in the network settings
        var adminPortalUri = this.networkSettingsService.Settings?.adminPortalUrl;
        if (string.IsNullOrEmpty(adminPortalUri))
        {
            var remoteHostName = this.networkSettingsService.Settings?.publicHostName;
            if (string.IsNullOrEmpty(remoteHostName))
            {
                remoteHostName = this.systemEnvironment.HostName ?? DefHost;           
            }
            adminPortalUri = "https://" + remoteHostName + ":443/guardian#/";
        }

        var externalUri = this.proxyUriService.GetExternalUrl();
        // Only the host changes; scheme, port, path and fragment come from the portal URI chosen
        // above.
        if (externalUri != null)
        {
            // use same scheme as configured in adminPortal
            var adminUriBuilder = new UriBuilder(adminPortalUri) { Host = externalUri.Host };
            adminUriBuilder.NormalizeUri();

            return adminUriBuilder.Uri.ToString();
        }

        return adminPortalUri;
    }
}

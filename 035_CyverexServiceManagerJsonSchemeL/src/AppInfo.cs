/*
 * Supplies fixed application and company names, plus a root endpoint derived from the admin
 * portal's base URI, for code that consumes the web application info contract.
 */
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.JsonScheme.Logic;

internal sealed class AppInfo : IWebApplicationInfo
{
    private readonly IAdminPortalSettings adminPortalSettings;

    public AppInfo(IAdminPortalSettings adminPortalSettings)
    {
        this.adminPortalSettings = adminPortalSettings;
        AppName = "Daltator Guardian";
        CompanyName = "Daltator";
    }

    public string RootEndpoint
    {
        get
        {
            var basePortalUri = string.Empty;
            var baseUrl = adminPortalSettings.GetBasePortalUri();
            if (baseUrl is not null)
            {
                var segments = baseUrl.Split("/", StringSplitOptions.RemoveEmptyEntries);

                basePortalUri = segments is { Length: > 2 }
                    ? "/" + segments[2].Trim('#').Trim('/') + "/"
                    : "";
            }

            return basePortalUri;
        }
    }

    public string AppName { get; set; }
    public string CompanyName { get; set; }
    public int JsonSchemeVersion { get; set; }
    public int JsonShemeVersion => 73;
}

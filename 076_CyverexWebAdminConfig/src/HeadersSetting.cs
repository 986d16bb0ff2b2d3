using System;
using System.Linq;
using Microsoft.Web.Administration;

namespace Cyverex.WebAdminConfig
{
    /// <summary>
    /// The portal application's HTTP response headers in IIS, as the portal's own HeadersHttpModule (033) shapes each
    /// response: no Server, X-Powered-By or X-AspNet-Version header, and HSTS (Strict-Transport-Security) added.
    /// </summary>
    public class HeadersSetting
    {
        private const string HstsHeader = "Strict-Transport-Security";
        private const string HstsValue = "max-age=31536000";
        private const string PoweredByHeader = "X-Powered-By";

        /// <summary>Writes the settings that differ; returns whether anything was changed (the caller commits then).</summary>
        public bool Update(ServerManager serverManager, string siteName, string applicationName)
        {
            return Apply(serverManager, siteName, applicationName, true);
        }

        /// <summary>Whether any of the settings differs from what <see cref="Update"/> writes.</summary>
        public bool IsUpdateRequired(ServerManager serverManager, string siteName, string applicationName)
        {
            return Apply(serverManager, siteName, applicationName, false);
        }

        private static bool Apply(ServerManager serverManager, string siteName, string applicationName, bool write)
        {
            var changed = false;
            var locationPath = siteName + applicationName;
            var hostConfig = serverManager.GetApplicationHostConfiguration();

            // X-Powered-By comes from the custom headers IIS adds; HSTS goes in the same list.
            var customHeaders = hostConfig.GetSection("system.webServer/httpProtocol", locationPath).GetCollection("customHeaders");
            var poweredBy = customHeaders.FirstOrDefault(h => IsHeader(h, PoweredByHeader));
            if (poweredBy != null)
            {
                changed = true;
                if (write)
                    customHeaders.Remove(poweredBy);
            }
            var hsts = customHeaders.FirstOrDefault(h => IsHeader(h, HstsHeader));
            if (hsts == null || !string.Equals(hsts["value"] as string, HstsValue, StringComparison.Ordinal))
            {
                changed = true;
                if (write)
                {
                    if (hsts == null)
                    {
                        hsts = customHeaders.CreateElement("add");
                        hsts["name"] = HstsHeader;
                        customHeaders.Add(hsts);
                    }
                    hsts["value"] = HstsValue;
                }
            }

            // The Server header: request filtering drops it (IIS 10 and later; older IIS has no such setting).
            var requestFiltering = hostConfig.GetSection("system.webServer/security/requestFiltering", locationPath);
            var removeServerHeader = requestFiltering.Attributes["removeServerHeader"];
            if (removeServerHeader != null && !Equals(removeServerHeader.Value, true))
            {
                changed = true;
                if (write)
                    removeServerHeader.Value = true;
            }

            // X-AspNet-Version: ASP.NET's own header, switched off in the application's web.config.
            var httpRuntime = serverManager.GetWebConfiguration(siteName, applicationName).GetSection("system.web/httpRuntime");
            if (!Equals(httpRuntime["enableVersionHeader"], false))
            {
                changed = true;
                if (write)
                    httpRuntime["enableVersionHeader"] = false;
            }

            return changed;
        }

        private static bool IsHeader(ConfigurationElement header, string name)
        {
            return string.Equals(header["name"] as string, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}

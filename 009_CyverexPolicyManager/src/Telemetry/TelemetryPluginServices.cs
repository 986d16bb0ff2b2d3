/*
 * Callback object handed to the telemetry plugin, giving it a service account token and a local
 * endpoint built on the stored port. Both methods accept only the source "admin", compared without
 * regard to case, and throw InvalidOperationException for anything else.
 */
using System;
using Cyverex.Api.OAuth.Tokens;

namespace Cyverex.PolicyManager.Telemetry
{
    // Intended for telemetry plugin.
    internal class TelemetryPluginServices
    {
        private readonly AuthTokenService tokenService;
        private readonly int port;

        public TelemetryPluginServices(AuthTokenService tokenService, int port)
        {
            this.tokenService = tokenService;
            this.port = port;
        }

        public string GetGraphAuthTokenAsync(string source)
        {
            if (!StringComparer.OrdinalIgnoreCase.Equals(source, "admin"))
            {
                throw new InvalidOperationException();
            }
            return this.tokenService.GetServiceAccountToken();
        }

        public string GetGraphEndpoint(string source)
        {
            if (!StringComparer.OrdinalIgnoreCase.Equals(source, "admin"))
            {
                throw new InvalidOperationException();
            }

            // The port is the one TelemetryManager received in Initialize.
            return string.Format("http://localhost:{0}/v1.0/", this.port);
        }
    }
}

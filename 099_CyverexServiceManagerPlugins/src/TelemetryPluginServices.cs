/*
 * Gives telemetry plugins what they need to call the local Graph: a token from a system account
 * sign-in and a fixed endpoint. Both methods work only when the caller passes the source
 * "guardian".
 */
using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;

namespace Cyverex.ServiceManager.Plugins {
    /// <summary>
    /// Provides access to various services from telemetry plugins
    /// </summary>
    internal class TelemetryPluginServices {
        private readonly IAuthenticationService _authenticationService;
        private readonly IRequestService _requestService;

        public TelemetryPluginServices(IAuthenticationService authenticationService, IRequestService requestService) {
            _authenticationService = authenticationService;
            _requestService = requestService;
        }

        /// <summary>
        /// Get token to inspect Graph
        /// </summary>
        public string GetGraphAuthTokenAsync(string source) {
            // EnsureArg.Is throws an ArgumentException for any other source, so no sign-in happens
            // for other callers.
            EnsureArg.Is(source, "guardian");

            // AsyncHelper.Run waits for the asynchronous sign-in, so the method returns the token
            // string itself, despite its name.
            return AsyncHelper.Run(async () => {
                return await _authenticationService.SigninSystemAccountAsync(3600);
            });
        }

        /// <summary>
        /// Get Graph endpoint
        /// </summary>
        public string GetGraphEndpoint(string source) {
            EnsureArg.Is(source, "guardian");

            // The endpoint is a fixed local address and does not depend on configuration.
            return "http://localhost/guardian/v0/";
        }
    }
}

/*
 * Copies configured HTTP timeout and retry values from the network settings service onto the Azure
 * SDK's process-wide default client options. Because ClientOptions.Default is shared, the change
 * is global to the process rather than tied to one client. A zero setting means unset, and the SDK
 * default stays in place.
 */
using Azure.Core;
using Azure.Core.Pipeline;
using Cyverex.ServiceManager.Service.Contracts;
using System;
using System.Net.Http;

namespace Cyverex.ServiceManager.Cloud
{
    /// <summary>
    /// An implementation of <see cref="IUpdateCloudNetworkSettings"/> that applies network settings to azure client options
    /// </summary>
    public class UpdateCloudNetworkSettings : IUpdateCloudNetworkSettings
    {
        #region fields

        private readonly INetworkSettingsService _networkSettingsService;

        #endregion


        #region constructor

        public UpdateCloudNetworkSettings(INetworkSettingsService networkSettingsService)
        {
            _networkSettingsService = networkSettingsService;
        }

        #endregion

        #region methods

        /// <summary>
        /// Takes the network settings and applies them to the default azure client options
        /// </summary>
        public void UpdateNetworkSettings()
        {
            var settings = _networkSettingsService.Settings;

            // Zero leaves the SDK's default transport untouched.
            if (settings.httpClientTimeout != 0)
            {
                // The value is in seconds: a setting of 100 gives a 100-second timeout on every
                // request sent through this transport.
                var transport = new HttpClientTransport(new HttpClient(new SocketsHttpHandler())
                {
                    Timeout = TimeSpan.FromSeconds(settings.httpClientTimeout)
                });

                ClientOptions.Default.Transport = transport;
            }

            // Each retry setting is applied independently, so either can be set without the other.
            if (settings.httpClientRetryNetworkTimeout != 0)
            {
                ClientOptions.Default.Retry.NetworkTimeout = TimeSpan.FromSeconds(settings.httpClientRetryNetworkTimeout);
            }

            if (settings.httpClientMaxRetries != 0)
            {
                ClientOptions.Default.Retry.MaxRetries = settings.httpClientMaxRetries;
            }
        }
        #endregion
    }
}

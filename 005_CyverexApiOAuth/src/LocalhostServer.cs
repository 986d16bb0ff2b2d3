/*
 * Hosts one OAuth server on the authority endpoint through HttpListener, kept as process-wide
 * static state. Initialize stores the configuration in static properties and starts the host under
 * a lock, refusing a second start until Uninitialize disposes the running one. LocalhostStartup
 * reads those properties while the host starts.
 */
using System;
using Microsoft.Owin.Hosting;
using System.Net.Http;
using Microsoft.Owin;
using System.Net.Http.Headers;
using Cyverex.Graph.Common;
using Cyverex.Graph.Client.Http;
using Newtonsoft.Json;
using Cyverex.Graph.Common.Diagnostics;
using Microsoft.Owin.Security;
using Cyverex.Api.OAuth.Tokens;
using Cyverex.Api.Core.Contracts;
using System.Security.Claims;
using Cyverex.Api.Core.Contracts.Clients;

namespace Cyverex.Api.OAuth
{
    public sealed class LocalhostServer
    {
        /// <summary>
        /// Serializes Initialize and Uninitialize so two callers cannot both start a host.
        /// </summary>
        private static readonly object Lock = new object();
        private static IDisposable ServerInstance;

        public static void Initialize(OAuthServerConfig serverConfig, OpenIdConfiguration openIdConfiguration, ClientCache clientCache)
        {
            ExceptionHelper.CheckArgumentNotNull(serverConfig, nameof(serverConfig));
            ExceptionHelper.CheckArgumentNotNull(openIdConfiguration, nameof(openIdConfiguration));
            ExceptionHelper.CheckArgumentNotNull(clientCache, nameof(clientCache));

            lock (Lock)
            {
                if (ServerInstance != null)
                {
                    // A second Initialize while a host is running throws instead of replacing it.
                    throw new InvalidOperationException();
                }

                InitializeInternal(serverConfig, openIdConfiguration, clientCache);
            }
        }

        public static void Uninitialize()
        {
            lock (Lock)
            {
                UninitializeInternal();
            }
        }

        public static Exception InitializationError { get; private set; }

        // True while the host is running; it follows ServerInstance, so it cannot stay set after
        // the host is disposed.
        public static bool IsInitialized => ServerInstance != null;

        public static OAuthServerConfig Configuration { get; set; }

        public static OpenIdConfiguration OpenIdConfiguration { get; set; }

        public static ClientCache ClientCache { get; set; }
        /// <summary>
        /// LocalhostStartup reads this when it builds the JWT access token format, so it must be
        /// assigned before Initialize, which does not set it.
        /// </summary>
        public static byte[] SigningKey { get; set; }

        private static void InitializeInternal(OAuthServerConfig serverConfig, OpenIdConfiguration openIdConfiguration, ClientCache clientCache)
        {
            try
            {
                // The properties are assigned before WebApp.Start because Start runs
                // LocalhostStartup.Configuration, which reads them; they stay assigned even if
                // Start fails.
                Configuration = serverConfig;
                OpenIdConfiguration = openIdConfiguration;
                ClientCache = clientCache;
                ServerInstance = WebApp.Start<LocalhostStartup>(
                    new StartOptions(openIdConfiguration.AuthorityEndpoint)
                    {
                        ServerFactory = "Microsoft.Owin.Host.HttpListener"
                    });
                InitializationError = null;
            }
            catch (Exception e)
            {
                // The failure is kept in InitializationError and rethrown; the next successful
                // start clears it.
                InitializationError = e;
                throw;
            }
        }

        private static void UninitializeInternal()
        {
            if (ServerInstance == null)
            {
                return;
            }

            try
            {
                ServerInstance.Dispose();
                // If Dispose throws, the field is not cleared, so IsInitialized stays true and
                // Initialize keeps refusing; the failure is only logged.
                ServerInstance = null;
            }
            catch (Exception e)
            {
                Log.TraceWarning("Faild: {0}", e);
            }
        }
    }
}

/*
 * Starts and stops one self-hosted OWIN web app configured by Startup, keeping the running host in
 * a static field. Initialize and Uninitialize take the same lock, so start and stop calls never
 * overlap. A second Initialize without an Uninitialize in between throws.
 */
using Microsoft.Owin.Hosting;
using System;
using Cyverex.Api.Core.Contracts;
using Microsoft.Owin.Host.HttpListener;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;

namespace Cyverex.Api.Graph
{
    public sealed class Server
    {
        #region Static members

        private static IDisposable ServerInstance;
        private static readonly object Lock = new object();

        public static void Initialize(GraphServerConfig config)
        {
            ExceptionHelper.CheckArgumentNotNull(config, "config");

            lock (Lock)
            {
                if (Server.ServerInstance != null)
                {
                    throw new InvalidOperationException();
                }

                InitializeInternal(config);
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

        #endregion

        private static void InitializeInternal(GraphServerConfig config)
        {
            try
            {
                StartOptions options = new StartOptions(config.Authority)
                {
                    ServerFactory = typeof(OwinHttpListener).Namespace
                };

                // The Authority URL is the primary address, and each alternate endpoint adds
                // another address the same app listens on.
                foreach (String uri in config.AlternateEndpoints)
                {
                    options.Urls.Add(uri);
                }

                ServerInstance = WebApp.Start<Startup>(options);

                InitializationError = null;
            }
            catch (Exception ex)
            {
                // A failed start leaves ServerInstance null and records the exception, which stays
                // readable until a later Initialize succeeds.
                InitializationError = ex;

                throw;
            }
        }

        private static void UninitializeInternal()
        {
            if (ServerInstance == null) return;

            try
            {
                ServerInstance.Dispose();
                ServerInstance = null;
            }
            catch (Exception ex)
            {
                // If Dispose throws, the warning is logged and ServerInstance stays set, so
                // IsInitialized still reports true.
                Log.TraceWarning("Faild: {0}", ex);
            }
        }
    }
}

/*
 * Keeps one process-wide OWIN self-host, started on HttpListener with Startup, which listens on
 * the main endpoint and every alternate endpoint. A shared lock serializes Initialize and
 * Uninitialize. A second Initialize while a host is running throws InvalidOperationException, so
 * Uninitialize must come first. Start failures are stored in InitializationError and rethrown,
 * while shutdown failures are only logged as warnings.
 */
using Cyverex.Api.WinAuth.Middleware;
using Microsoft.Owin.Hosting;
using System;
using System.Collections.Generic;
using System.Net;

namespace Cyverex.Api.WinAuth
{
    public sealed class Server
    {
        private static readonly object Lock = new object();
        /// <summary>
        /// Non-null exactly while a started host has not been disposed successfully; Initialize
        /// checks this field rather than IsInitialized.
        /// </summary>
        private static IDisposable ServerInstance;

        public static void Initialize(string endpoint, IEnumerable<string> alteranteEndpoints)
        {
            Cyverex.Graph.Common.ExceptionHelper.CheckArgumentNotNull(endpoint, nameof(endpoint));
            Cyverex.Graph.Common.ExceptionHelper.CheckArgumentNotNull(alteranteEndpoints, nameof(alteranteEndpoints));
            lock (Lock)
            {
                if (ServerInstance != null)
                {
                    throw new InvalidOperationException();
                }
                InitializeInternal(endpoint, alteranteEndpoints);
            }
        }
        
        public static void Uninitialize()
        {
            lock (Lock)
            {
                UninitializeInternal();
            }
        }

        private static void InitializeInternal(string endpoint, IEnumerable<string> alteranteEndpoints)
        {
            try
            {
                var startOptions = new StartOptions(endpoint)
                {
                    ServerFactory = "Microsoft.Owin.Host.HttpListener",
                };
                foreach (var item in alteranteEndpoints)
                {
                    startOptions.Urls.Add(item);
                }
                // IsInitialized becomes true only after WebApp.Start returns; a failed start
                // leaves ServerInstance unchanged.
                ServerInstance = WebApp.Start<Startup>(startOptions);
                IsInitialized = true;
                InitializationError = null;
            }
            catch (Exception ex)
            {
                InitializationError = ex;
                IsInitialized = false;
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
                // Cleared only after Dispose returns. If Dispose throws, the instance and
                // IsInitialized stay set, so a later Initialize still throws.
                ServerInstance = null;
                IsInitialized = false;
            }
            catch (Exception ex)
            {
                Cyverex.Graph.Common.Diagnostics.Log.TraceWarning("Faild: {0}", ex);
            }
        }

        /// <summary>
        /// Holds the exception from the last failed start; a successful start clears it, but
        /// Uninitialize does not.
        /// </summary>
        public static Exception InitializationError
        {
            get;
            private set;
        }

        public static bool IsInitialized
        {
            get;
            private set;
        }
    }
}

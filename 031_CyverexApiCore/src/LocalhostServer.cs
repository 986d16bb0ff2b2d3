using System;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.OAuth;
using Cyverex.Api.OAuth.Contracts;
using Cyverex.Graph.Common;
using Microsoft.Extensions.DependencyInjection;
using Owin;

namespace Cyverex.Api.Core
{
    /// <summary>
    /// Hosts the public API for this machine's own callers on the localhost Graph endpoint; access tokens are the
    /// localhost OAuth server's signed JWTs (<see cref="Cyverex.Api.OAuth.LocalhostServer"/>'s configuration and key).
    /// </summary>
    public sealed class LocalhostServer
    {
        private static readonly object Lock = new object();
        private static IDisposable ServerInstance;

        public static void Initialize(GraphServerConfig config)
        {
            ExceptionHelper.CheckArgumentNotNull(config, "config");
            lock (Lock)
            {
                if (ServerInstance != null)
                {
                    throw new InvalidOperationException();
                }
                try
                {
                    ServerInstance = ApiHost.Start<Startup>(config);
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
        }

        public static void Uninitialize()
        {
            lock (Lock)
            {
                ApiHost.Stop(ref ServerInstance);
                IsInitialized = ServerInstance != null;
            }
        }

        public static Exception InitializationError { get; private set; }

        public static bool IsInitialized { get; private set; }

        internal sealed class Startup
        {
            public void Configuration(IAppBuilder app)
            {
                var services = new ServiceCollection();
                services.AddOAuthServices();
                ApiHost.Configure(app, services, provider => provider.GetService<IAccessTokenFormatFactory>().GetAccessTokenFormat());
            }
        }
    }
}

using System;
using System.Web.Http;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Handlers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.DependencyInjection;
using Cyverex.Api.OData.Admin;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;
using Owin;

namespace Cyverex.Api.Core
{
    /// <summary>
    /// Hosts the public API (the OData admin routes) in process on the Graph endpoint; only one instance can run at
    /// a time. Access tokens are the OAuth server's DPAPI-protected tickets.
    /// </summary>
    public sealed class Server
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
                ApiHost.Configure(app, new ServiceCollection(), services => new TicketDataFormat(DataProtectors.GetAccessTokenProtector()));
            }
        }
    }

    internal static class ApiHost
    {
        internal static IDisposable Start<TStartup>(GraphServerConfig config)
        {
            var options = new StartOptions(config.Authority)
            {
                ServerFactory = "Microsoft.Owin.Host.HttpListener"
            };
            foreach (var uri in config.AlternateEndpoints)
            {
                options.Urls.Add(uri);
            }
            return WebApp.Start<TStartup>(options);
        }

        internal static void Stop(ref IDisposable instance)
        {
            if (instance == null) return;
            try
            {
                instance.Dispose();
                instance = null;
            }
            catch (Exception ex)
            {
                Log.TraceWarning("Faild: {0}", ex);
            }
        }

        /// <summary>
        /// Errors are caught first, bearer tokens are read before Web API, and the admin routes and controllers, with
        /// the providers and services they take, are registered into the services that resolve the controllers.
        /// </summary>
        internal static void Configure(IAppBuilder app, IServiceCollection services, Func<IServiceProvider, ISecureDataFormat<AuthenticationTicket>> accessTokenFormat)
        {
            var config = new HttpConfiguration();
            services.AddCoreServices();
            services.AddODataAdminServices(config);
            config.Services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerTypeResolver), new RegisteredControllerTypeResolver(services));
            var provider = services.BuildServiceProvider();
            config.DependencyResolver = new CoreDependencyResolver(provider);

            app.Use(typeof(ErrorHandler));
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions
            {
                AccessTokenFormat = accessTokenFormat(provider)
            });
            app.UseWebApi(config);
            config.EnsureInitialized();
        }
    }
}

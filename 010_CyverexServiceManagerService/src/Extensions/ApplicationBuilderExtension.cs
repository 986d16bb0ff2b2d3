/*
 * Sets up Flurl globally so that every Flurl HTTP call made after UseSystemServices runs gets its
 * HttpClient from a FlurlClientFactory. That factory is built from the logger and the HTTP client
 * settings found in the application's service provider.
 */
using System.Net.NetworkInformation;
using Cyverex.ServiceManager.Service.Contracts;
using Flurl.Http;
using Flurl.Http.Configuration;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Cyverex.ServiceManager.Service.Extensions;

/// <summary>
/// <see cref="IApplicationBuilder"/> extension methods for Service Manager.
/// </summary>
public static class ApplicationBuilderExtension
{
    /// <summary>
    /// Configures support of system services for the service manager.
    /// </summary>
    public static IApplicationBuilder UseSystemServices(this IApplicationBuilder builder)
    {
        // GetService returns null for an unregistered type, and the ! only silences the compiler.
        // A missing registration therefore reaches the factory as null instead of failing here.
        ILog logger = builder.ApplicationServices.GetService<ILog>()!;
        IHttpClientSettings clientSettings = builder.ApplicationServices.GetService<IHttpClientSettings>()!;

        // FlurlHttp.Configure changes process-wide defaults, so this affects Flurl clients
        // everywhere, not only this pipeline.
        FlurlHttp.Configure(settings =>
        {
            settings.HttpClientFactory = new FlurlClientFactory(logger, clientSettings);
        });

        return builder;
    }
}

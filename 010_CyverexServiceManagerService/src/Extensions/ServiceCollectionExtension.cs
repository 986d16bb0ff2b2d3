/*
 * Registers the service manager's system services in the dependency container and binds the
 * "ODataSettings" section to ODataSettings options. Several interfaces are forwarded to one shared
 * singleton. Application backs IApplication, IApplicationService and IApplicationStateControl.
 * NetworkSettingsService backs INetworkSettingsService, IInitializationTask and
 * IHttpClientSettings, the last of which UseSystemServices resolves later. AddCommandLine wraps
 * the raw arguments in one CommandLine singleton.
 */
using Cyverex.ServiceManager.Service.Configuration;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Service.Policies;
using Cyverex.ServiceManager.Policy.Contracts;

namespace Cyverex.ServiceManager.Service.Extensions;

/// <summary>
/// <see cref="IServiceCollection"/> extension methods for Service Manager.
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// Adds system services.
    /// </summary>
    /// <param name="configuration">Configuration.</param>
    public static IServiceCollection AddSystemServices(this IServiceCollection services, IConfiguration configuration)
    {
        // GetSection does not fail when the section is absent; it returns an empty section, and
        // the options then keep their defaults.
        var odataSection = configuration.GetSection("ODataSettings");

        // The forwarding lambdas resolve the concrete singleton, so each forwarded interface gets
        // the same instance instead of a new copy. IInitializationTask is registered twice, as
        // transient FirewallService and as the shared NetworkSettingsService. Resolving all
        // IInitializationTask services therefore yields both, while resolving a single one yields
        // the last registration.
        return services.Configure<ODataSettings>(odataSection)
            .AddHostedService<InitializationService>()
            .AddSingleton<ISystemEnvironment, SystemEnvironment>()
            .AddSingleton<ICertificateService, CertificateService>()
            .AddSingleton<IConfigurationFile, ConfigurationFile>()
            .AddSingleton<IEndpointConfiguration, EndpointConfiguration>()
            .AddSingleton<IPortalUriFormatter, PortalUriFormatter>()
            .AddSingleton<IExecutionContextService, ExecutionContextService>()
            .AddTransient<IInitializationTask, FirewallService>()
            .AddTransient<IVariables, Variables>()
            .AddSingleton<IApiAccessCheck, ApiAccessCheck>()
            .AddSingleton<Application>()
            .AddSingleton<IApplication>(sp => sp.GetService<Application>()!)
            .AddSingleton<IApplicationService>(sp => sp.GetService<Application>()!)
            .AddSingleton<IApplicationStateControl>(sp => sp.GetService<Application>()!)
            .AddSingleton<ITimeZones, TimeZones>()
            .AddSingleton<IDnsClientService, DnsClientService>()
            .AddSingleton<IAdminPortalSettings, PortalSettings>()
            .AddSingleton<NetworkSettingsService>()
            .AddSingleton<INetworkSettingsService>(sp => sp.GetRequiredService<NetworkSettingsService>())
            .AddSingleton<IInitializationTask>(sp => sp.GetRequiredService<NetworkSettingsService>())
            .AddSingleton<IHttpClientSettings>(sp => sp.GetRequiredService<NetworkSettingsService>())
            .AddTransient<ISchemaBuilder, SchemaBuilder>()
            .AddScoped<AppStateFilter>()
            .AddPolicy<ApplicationPolicy>()
            .AddPolicy<NetworkSettingsPolicy>();
    }

    /// <summary>
    /// Adds command line arguments.
    /// </summary>
    /// <param name="args">Commands line arguments.</param>
    public static IServiceCollection AddCommandLine(this IServiceCollection services, string[] args)
    {
        // The CommandLine instance is built right away, at registration time, from the args passed
        // in.
        return services.AddSingleton<ICommandLine>(new CommandLine(args));
    }
}

/*
 * Registers the PowerShell services with dependency injection: settings, session factory, script
 * engine and serializer are singletons, the settings schema builder is transient, and a settings
 * policy is added. The settings service is created once and handed out under its concrete type,
 * under its interface and as an initialization task.
 */
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Settings;
using Cyverex.ServiceManager.PowerShell.Settings.Policies;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.PowerShell;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddPowerShellServices(
        this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<PowerShellSettingsService>();
        // Resolves through the concrete registration, so the interface and the concrete type share
        // one instance.
        services.AddSingleton<IPowerShellSettingsService>(sp => sp.GetService<PowerShellSettingsService>()!);

        services.AddSingleton<IShellSessionFactory, ShellSessionFactory>();
        services.AddSingleton<IScriptEngine, ScriptEngine>();
        services.AddSingleton<IShellSerializer, ShellSerializer>();

        // That same settings instance also runs as an initialization task.
        services.AddSingleton<IInitializationTask>(sp => sp.GetService<PowerShellSettingsService>()!);

        services.AddTransient<ISchemaBuilder, PowerShellSettingsSchemaBuilder>();
        services.AddPolicy<PowerShellSettingsPolicy>();

        return services;
    }
}

/*
 * Registers the plugin services, the plugin update listeners, the storage schema builders and the
 * four policies in the dependency injection container. It does this in one fluent chain that hands
 * the same collection back to the caller.
 */
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Plugins.Policies;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Plugins.Extensions;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddPluginServices(this IServiceCollection services, IConfiguration configuration)
    {
        // TelemetryReporterService is registered once as a singleton, and
        // ITelemetryReporterService resolves through the factory to that same instance, so both
        // lookups share one object and its state. All three IPluginUpdateListener registrations
        // are kept. Resolving IEnumerable<IPluginUpdateListener> yields them in registration
        // order, while resolving a single IPluginUpdateListener returns the last one.
        return services
            .AddSingletons<IWellknownPlugins, IPluginsService, PluginsService>()
            .AddSingleton<TelemetryReporterService>()
            .AddSingleton<ITelemetryReporterService>(sp => sp.GetRequiredService<TelemetryReporterService>())
            .AddSingletons<IRiskAssessmentSettingsService, IRiskAssessmentSettings, RiskAssessmentSettingsService>()
            .AddSingleton<IPluginUpdateListener, TelemetryPluginListener>()
            .AddSingleton<IPluginUpdateListener, RiskAssessmentPluginListener>()
            .AddSingleton<IPluginUpdateListener, ProductUpdatePluginListener>()
            .AddSingleton<IProductUpdateService, ProductUpdateService>()
            .AddSingleton<IProductInstallationHistoryService, ProductInstallationHistoryService>()
            .AddTransients<IStorageInitializer, ITableSchemaBuilder, ILinkDefintionBuilder, TableSchemaBuilder>()
            .AddPolicy<TelemetryPolicy>()
            .AddPolicy<RiskAssessmentPolicy>()
            .AddPolicy<ProductUpdatePolicy>()
            .AddPolicy<ProductUpdateAnnotationsPolicy>()
            .AddTransient<IPackedFile, PackedFile>()
            .AddTransient<ISchemaBuilder, SchemaBuilder>();
    }
}

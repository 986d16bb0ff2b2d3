/*
 * Registers the licensing services in the dependency injection container and binds
 * SubscriptionSettings to the configuration section of that name. Most services are singletons.
 * LicensingService and LicenseCheck are each registered once as concrete types and then exposed
 * under several interfaces that resolve to that same instance. The storage, schema and upgrade
 * helpers are transient, so every resolve builds a new object.
 */
using Cyverex.ServiceManager.Licensing.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Models;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.License;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Licensing.Extensions
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddLicensingServices(this IServiceCollection services, IConfiguration configuration)
        {
            // GetSection returns an empty section rather than null when the key is absent, so
            // binding then leaves SubscriptionSettings at its defaults.
            IConfigurationSection config = configuration.GetSection("SubscriptionSettings");
            // The factory lambdas give ILicensingService and IInitializationTask one shared
            // LicensingService, and give ILicenseCheck, ILicenseAnnotationService and ISchemaCache
            // one shared LicenseCheck. Registering those interfaces with the class as the
            // implementation type would create separate instances instead.
            return services
                .Configure<SubscriptionSettings>(config)
                .AddSingleton<LicensingService>()
                .AddSingleton<ILicensingService>(sp => sp.GetRequiredService<LicensingService>())
                .AddSingleton<IInitializationTask>(sp => sp.GetRequiredService<LicensingService>())
                .AddSingleton<ILeadService, LeadService>()
                .AddSingleton<ILicenseAlerting, LicenseAlerting>()
                .AddSingleton<ILicenseMetaService, LicenseMetaService>()
                .AddSingleton<IOfficeLicenseService, OfficeLicenseService>()
                .AddSingleton<ILicenseReader, LicenseReader>()
                .AddSingleton<LicenseCheck>()
                .AddSingleton<ILicenseCheck>(sp => sp.GetRequiredService<LicenseCheck>())
                .AddSingleton<ILicenseAnnotationService>(sp => sp.GetRequiredService<LicenseCheck>())
                .AddSingleton<ISchemaCache>(sp => sp.GetRequiredService<LicenseCheck>())
                .AddSingleton<ILicenseUtility, LicenseUtility>()
                .AddSingleton<IProductSettings, ProductSettings>()
                .AddSingleton<ILicenseUrls, LicenseUrls>()
                .AddSingleton<ISubscriptionService, SubscriptionService>()
                .AddTransient<IStorageInitializer, StorageInitializer>()
                .AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
                .AddTransient<ISchemaBuilder, SchemaBuilder>()
                .AddTransient<IContractUpgrader, LicenseUpgrader>()
                .AddPolicy<LicensingPolicy>()
                .AddPolicy<LicenseCheckPolicy>();
        }
    }
}

/*
 * Registers the configuration back end with the dependency injection container. This covers the
 * root providers, the credential cache, schema and link builders, credential, system-account and
 * accessibility services, a storage initializer, a setting value converter and the access
 * policies. Several classes are added once as concrete singletons and then exposed under their
 * interfaces through factories that resolve that concrete type, so all interfaces of such a class
 * share one instance. The same collection is returned so callers can keep chaining.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Configuration.Cache;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Configuration.Internals;
using Cyverex.ServiceManager.Configuration.Policies;
using Cyverex.ServiceManager.Configuration.Providers;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Configuration.Extensions;

/// <summary>
/// Services collection extension to add configuration back-end services.
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// Extends the IServiceCollection to include configuration back-end services.
    /// </summary>
    /// <param name="services">The service collection to extend.</param>
    /// <param name="configuration">The application configuration.</param>
    public static IServiceCollection AddConfigServices(this IServiceCollection services, IConfiguration configuration)
    {
        // IManagementSystemCache is registered five times, once each for CredentialCache,
        // ManagementSystems, CredentialService, SystemAccounts and AccessibilityChecker. Resolving
        // IEnumerable<IManagementSystemCache> yields all five shared instances, while resolving a
        // single one returns the last registration. Each forwarding factory calls GetService on
        // the concrete type, so the matching concrete AddSingleton line must stay, or that factory
        // finds nothing to return. For the same reason, a single IAccessibilityChecker resolves to
        // the later, forwarded registration. The IValueConverter registration is tied to the
        // string key passed with it.
        return services
            .RegisterProvider<DefaultProvider>()
            .RegisterSingletonProvider<ConfigRootProvider>()
            .RegisterSingletonProvider<ServiceRootProvider>()
            .RegisterSingletonProvider<SettingsRootProvider>()
            .RegisterSingletonProvider<SystemRootProvider>()
            .AddSingleton<CredentialCache>()
            .AddSingleton<ICredentialCache>(sp => sp.GetService<CredentialCache>())
            .AddSingleton<IManagementSystemCache>(sp => sp.GetService<CredentialCache>())
            .AddSingleton<ISchemaBuilder, ConfigurationSchemaBuilder>()
            .AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
            .AddTransient<ILinkDefintionBuilder, ConfigLinkDefintionBuilder>()
            .AddSingleton<ManagementSystems>()
            .AddSingleton<IManagementSystems>(sp => sp.GetService<ManagementSystems>())
            .AddSingleton<IManagementSystemCache>(sp => sp.GetService<ManagementSystems>())
            .AddSingleton<CredentialService>()
            .AddSingleton<ICredentialService>(sp => sp.GetService<CredentialService>())
            .AddSingleton<ICredentialsAlerts, CredentialsAlerts>()
            .AddSingleton<IManagementSystemCache>(sp => sp.GetService<CredentialService>())
            .AddSingleton<IValueConverter, SettingConverter>("cyverex.graph.serviceSettingValue")
            .AddTransient<IStorageInitializer, ConfigStorageInitializer>()
            .AddSingleton<SystemAccounts>()
            .AddSingleton<ISystemAccounts>(sp => sp.GetService<SystemAccounts>())
            .AddSingleton<IManagementSystemCache>(sp => sp.GetService<SystemAccounts>())
            .AddSingleton<IPrincipalLookupService, PrincipalLookupService>()
            .AddSingleton<IAccessibilityChecker, AccessibilityChecker>()
            .AddSingleton<AccessibilityChecker>()
            .AddSingleton<IManagementSystemCache>(sp => sp.GetService<AccessibilityChecker>())
            .AddSingleton<IAccessibilityChecker>(sp => sp.GetService<AccessibilityChecker>())
            .AddPolicy<ManagedSystemIdPolicy>()
            .AddPolicy<ConfigObjectPathPolicy>()
            .AddPolicy<SettingsPolicy>()
            .AddPolicy<ManagedSystemsPolicy>()
            .AddPolicy<CopyPolicy>()
            .AddPolicy<SystemEntityPolicy>()
            .AddPolicy<CommonCredentialsPolicy>()
            .AddPolicy<DeleteCredentialsPolicy>();
    }
}

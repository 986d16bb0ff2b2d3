/*
 * Wires the retention module into dependency injection. The retention service and the retention
 * alert service are singletons, so the policies and other consumers share one instance of each.
 * The job action, storage initializer, initialization, table schema builder and the two policies
 * are registered as well.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Retention.Policies;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Retention.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;

namespace Cyverex.ServiceManager.Retention.Extensions;

public static class ServiceCollectionExtension
{
    /// <summary>
    /// Retention services registration.
    /// </summary>
    /// <param name="services">The collection of services.</param>
    /// <returns>The same instance of the <see cref="IServiceCollection"/> for chaining.</returns>
    public static IServiceCollection AddRetentioncServices(this IServiceCollection services)
    {
        // RetentionInitialization is registered once as a concrete transient. The
        // IInitializationTask and IContractUpgrader registrations resolve it through the provider,
        // so each resolution of either interface gets its own new instance rather than a shared
        // one.
        return services.AddSingleton<Contracts.Services.IRetentionService, RetentionService>()
                       .AddSingleton<IRetentionAlertService, RetentionAlertService>()
                       .AddTransient<IJobAction, RetentionAction>("cyverex.graph.retentionActionConfig")
                       .AddTransient<IStorageInitializer, StorageInitializer>()
                       .AddTransient<RetentionInitialization>()
                       .AddTransient<IInitializationTask>(sp => sp.GetService<RetentionInitialization>())
                       .AddTransient<IContractUpgrader>(sp => sp.GetService<RetentionInitialization>())
                       .AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
                       .AddPolicy<RetentionRulePolicy>()
                       .AddPolicy<RetentionAlertPolicy>();
    }
}

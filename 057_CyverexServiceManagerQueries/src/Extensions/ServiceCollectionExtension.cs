/*
 * Registers the query module's components with the dependency injection container: schema and
 * link-definition builders, a storage initializer, initialization tasks, the queries and
 * dictionary services, a dictionary root provider and five policies. Callers run it once while
 * building the service collection.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Queries;
using Cyverex.ServiceManager.Queries.Policies;
using Cyverex.ServiceManager.Queries.Upgrade;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Providers;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Queries.Extensions
{
    /// <summary>
    /// Service collection extension for Service.
    /// </summary>
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Add necessary services
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddQueryServices(this IServiceCollection services)
        {
            // QueriesService and DictionaryService are singletons, so every resolution shares one
            // instance and its state, while the builders and initializers are transient and
            // created anew per resolution. QueriesInitialization is registered as an
            // IInitializationTask, and QueriesContractsUpgrader is passed to AddTransients
            // together with that same interface.
            services.AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
                .AddTransient<IStorageInitializer, StorageInitializer>()
                .AddTransient<ILinkDefintionBuilder, QueriesLinkDefintionBuilder>()
                .AddTransient<ISchemaBuilder, QueriesSchemaBuilder>()
                .AddTransient<IInitializationTask, QueriesInitialization>()
                .AddSingleton<IQueriesService, QueriesService>()
                .AddSingleton<IDictionaryService, DictionaryService>()
                .AddTransients<IContractUpgrader, IInitializationTask, QueriesContractsUpgrader>()
                .RegisterSingletonProvider<DictionaryRootProvider>()
                .AddPolicy<ViewFilterPolicy>()
                .AddPolicy<SavedQueryPolicy>()
                .AddPolicy<QueryBuilderPolicy>()
                .AddPolicy<DictionaryPolicy>()
                .AddPolicy<ObjectModifierPolicy>();
            // Returning the same collection lets the caller keep chaining registrations.
            return services;
        }
    }
}

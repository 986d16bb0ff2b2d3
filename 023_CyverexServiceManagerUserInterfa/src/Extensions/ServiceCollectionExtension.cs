/*
 * Registers the user-interface module with dependency injection: the schema builder, the settings
 * initialization task, the upgrader, the storage initializer and the root provider.
 * UISchemaBuilder and UISettingsInitialization are registered as concrete types, and their
 * interface registrations resolve through that concrete registration, so one implementation serves
 * as ITableSchemaBuilder, ISchemaBuilder and IInitializationTask.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.UserInterface;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.UserInterface.Extensions
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddUISettingsServices(this IServiceCollection services) {
            // Each AddTransient call returns the same collection, so the registrations can be
            // chained.
            return services
                .AddTransient<UISchemaBuilder>()
                .AddTransient<ITableSchemaBuilder, UISchemaBuilder>(sp => sp.GetRequiredService<UISchemaBuilder>())
                .AddTransient<ISchemaBuilder, UISchemaBuilder>(sp => sp.GetRequiredService<UISchemaBuilder>())
                .AddTransient<UISettingsInitialization>()
                .AddTransient<IInitializationTask>(sp => sp.GetRequiredService<UISettingsInitialization>())
                .AddTransient<IUserInterfaceUpgrader, UIGeneralUpgrader>()
                .AddTransient<IStorageInitializer, UIStorageInitializer>()
                .RegisterSingletonProvider<UIRootProvider>();
        }
    }
}

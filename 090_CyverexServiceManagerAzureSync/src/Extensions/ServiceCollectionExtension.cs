/*
 * Registers the Azure sync services with dependency injection. It binds the "AzureSyncSettings"
 * configuration section to AzureSyncSettings, adds the shell, runner, discovery and sync services
 * as singletons and the schema and storage builders as transient, then adds the sync, discovery
 * and sync validation policies.
 */
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.AzureSync.Contracts;
using Microsoft.Extensions.Configuration;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.AzureSync.Policies;

namespace Cyverex.ServiceManager.AzureSync.Extensions;

/// <summary>
/// API service collection extension class
/// </summary>
public static class ServiceCollectionExtension
{
	/// <summary>
	/// Adds all Azure sync services.
	/// </summary>
	/// <param name="services">Services</param>
	/// <param name="configuration">App configuration</param>
	/// <returns>Services collection instance</returns>
	public static IServiceCollection AddAzureSyncServices(this IServiceCollection services,
		IConfiguration configuration)
	{
		// GetSection returns an empty section rather than null when the key is absent, so a
		// missing block leaves AzureSyncSettings at its defaults instead of failing here.
		var azureSyncSettings = configuration.GetSection("AzureSyncSettings");

		// Singletons share one instance per container for every consumer, while each transient
		// builder is created anew on every resolution; the collection itself is returned so
		// callers can keep chaining.
		return services.Configure<AzureSyncSettings>(azureSyncSettings)
			.AddSingleton<IAzureConnectShell, AzureConnectShell>()
			.AddSingleton<IAzureSyncRunner, AzureSyncRunner>()
			.AddSingleton<IAzureADConnectDiscovery, AzureADConnectDiscovery>()
			.AddSingleton<IAzureCloudSyncService, AzureCloudSyncService>()
			.AddSingleton<IAzureADConnectService, AzureADConnectService>()
			.AddTransient<ISchemaBuilder, SchemaBuilder>()
			.AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
			.AddTransient<ILinkDefintionBuilder, LinkDefintionBuilder>()
			.AddTransient<IStorageInitializer, StorageInitializer>()
			.AddPolicy<SyncPolicy>()
			.AddPolicy<DiscoveryPolicy>()
			.AddPolicy<SyncValidationPolicy>()
		;
	}
}

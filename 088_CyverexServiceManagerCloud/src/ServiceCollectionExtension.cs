/*
 * Registers the cloud layer with the dependency injection container in one chained call.
 * AddCloudServices adds the shared services and then calls the private AddAzureServices and
 * AddAwsServices helpers, which add the per-cloud implementations that CloudServiceLocator
 * resolves by interface. Each helper returns the same collection, so the chain continues. Most
 * cloud services are singletons, while the storage clients, image mappers, token provider and
 * several schema and initialization parts are transient.
 */
using Cyverex.ServiceManager.Cloud.Azure;
using Cyverex.ServiceManager.Cloud.AWS;
using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Cloud
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// This is the only public entry point. The configuration argument is passed on to the
        /// per-cloud helpers and is read only by the Azure one.
        /// </summary>
        public static IServiceCollection AddCloudServices(this IServiceCollection services, IConfiguration configuration)
        {
            // The three IStorageClient implementations share one interface, and each is registered
            // under the text of a storageClientType member as its name. The deployment job action
            // is registered the same way under the "cyverex.graph.azureDeploymentActionConfig"
            // name.
            return services
                .AddTransient<IStorageClient, AzureShareSasClient>(storageClientType.AzureSas.ToString())
                .AddTransient<IStorageClient, AzureShareRestClient>(storageClientType.AzureRest.ToString())
                .AddTransient<IStorageClient, AwsShareClient>(storageClientType.AwsS3.ToString())

                .AddSingleton<ICloudDeploymentService, CloudDeploymentService>()
                .AddSingleton<ICloudServiceLocator, CloudServiceLocator>()

                .AddSingleton<IAwsS3NetworkStorageService, AwsS3NetworkStorageService>()
                .AddAzureServices(configuration)
                .AddAwsServices(configuration)

                // Agent deployment
                .AddTransient<IJobAction, CloudDeploymentAction>("cyverex.graph.azureDeploymentActionConfig")

                .AddTransient<ISchemaBuilder, CloudSiteSchemaBuilder>()
                .AddTransient<IUpdateCloudNetworkSettings, UpdateCloudNetworkSettings>()
                .AddTransient<IInitializationTask, CloudRecoverySiteInitializer>()
                .AddSingleton<ICloudSiteNameGenerator, CloudSiteNameGenerator>()
                .AddPolicy<AzureRecoverySiteActionsPolicy>()
                .AddPolicy<AzureRecoverySiteSystemPolicy>();
        }

        /// <summary>
        /// Binds the "AzureShareClientSettings" configuration section to AzureShareClientSettings
        /// through the options pattern. The storage, agent management, settings loader, resource
        /// name generator, deployment and resource services registered here are the Azure ones
        /// CloudServiceLocator resolves, and GetRequiredService fails there if any of them is
        /// missing.
        /// </summary>
        private static IServiceCollection AddAzureServices(this IServiceCollection services, IConfiguration configuration)
        {
            return services
                // Settings
                .Configure<AzureShareClientSettings>(configuration.GetSection("AzureShareClientSettings"))

                // Others
                .AddTransient<IAzureVMImageMapper, AzureVMImageMapper>()
                .AddSingleton<IAzureResourcesClientFactory, AzureResourcesClientFactory>()
                .AddTransient<Microsoft.Rest.ITokenProvider, TokenProvider>()
                .AddSingleton<IAzureStorageService, AzureStorageService>()
                .AddSingleton<IAzureAgentManagementService, AzureAgentManagementService>()
                .AddSingleton<IAzureSettingsLoader, AzureSettingsLoader>()
                .AddSingleton<IAzureResourceNameGenerator, AzureResourceNameGenerator>()
                .AddSingleton<IAzureDeploymentService, AzureDeploymentService>()
                .AddSingleton<IAzureResourceService, AzureResourceService>();
        }

        /// <summary>
        /// Covers the same six interfaces for AWS, without a settings section, so every AWS branch
        /// in CloudServiceLocator has an implementation to resolve.
        /// </summary>
        private static IServiceCollection AddAwsServices(this IServiceCollection services, IConfiguration configuration)
        {
            return services
                .AddTransient<IAwsVMImageMapper, AwsVMImageMapper>()
                .AddSingleton<IAwsResourcesClientFactory, AwsResourcesClientFactory>()
                .AddSingleton<IAwsStorageService, AwsStorageService>()
                .AddSingleton<IAwsAgentManagementService, AwsAgentManagementService>()
                .AddSingleton<IAwsSettingsLoader, AwsSettingsLoader>()
                .AddSingleton<IAwsResourceNameGenerator, AwsResourceNameGenerator>()
                .AddSingleton<IAwsDeploymentService, AwsDeploymentService>()
                .AddSingleton<IAwsResourceService, AwsResourceService>();
        }
    }
}

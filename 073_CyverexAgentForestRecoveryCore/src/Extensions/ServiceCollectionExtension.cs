/*
 * Registers the host service and the two cloud metadata providers as singletons. Azure is added
 * before AWS, so an injected IEnumerable of ICloudVMMetaService yields them in that order, and
 * HostService probes Azure first.
 */
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery.Core.Extensions;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddCoreServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IHostService, HostService>();
        services.AddSingleton<ICloudVMMetaService, AzureMetaService>();
        services.AddSingleton<ICloudVMMetaService, AwsMetaService>();

        return services;
    }
}

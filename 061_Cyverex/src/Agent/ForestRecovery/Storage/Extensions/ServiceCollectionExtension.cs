/*
 * Registers the storage layer in the dependency injection container and returns the same
 * collection so calls can be chained. The three IStorageClient implementations, for Azure SAS,
 * Azure REST and AWS S3 shares, are each added with the name of a storageClientType member passed
 * as a string argument. StorageInitTask is registered as an IInitializationTask. Storage clients,
 * the initialization task, the range reader and the DNS client are transient, so each resolution
 * builds a new instance. Every other service is a singleton shared for the container's lifetime.
 */
using Cyverex.ServiceManager.Cloud.AWS;
using Cyverex.ServiceManager.Cloud.Azure;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using IInitializationTask = Cyverex.Agent.ForestRecovery.Common.Contracts.IInitializationTask;
using IWNetService = Cyverex.Agent.ForestRecovery.Common.Contracts.IWNetService;
using IWNetApi = Cyverex.Agent.ForestRecovery.Common.Contracts.IWNetApi;
using IDnsClientService = Cyverex.Agent.ForestRecovery.Common.Contracts.IDnsClientService;
using Cyverex.Agent.ForestRecovery.Services;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Statistics;
using IStorageService = Cyverex.Agent.ForestRecovery.Storage.Contracts.IStorageService;

namespace Cyverex.Agent.ForestRecovery.Storage.Extensions;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddStorageServices(this IServiceCollection services, IConfiguration configuration)
    {
        // A singleton keeps the dependencies it received when it was first resolved, for example
        // WNetService holds a single IWNetApi instance for the process.
        return services
        .AddTransient<IStorageClient, AzureShareSasClient>(storageClientType.AzureSas.ToString())
        .AddTransient<IStorageClient, AzureShareRestClient>(storageClientType.AzureRest.ToString())
        .AddTransient<IStorageClient, AwsShareClient>(storageClientType.AwsS3.ToString())
        .AddTransient<IInitializationTask, StorageInitTask>()
        .AddSingleton<IPerfCounterService, PerfCounterService>()
        .AddTransient<IStreamRangeReader, StreamRangeReader>()
        .AddSingleton<IBitLockerService, BitLockerService>()
        .AddSingleton<IFileSerializer, FileSerializer>()
        .AddSingleton<IWNetApi, WNetApi>()
        .AddSingleton<IWNetService, WNetService>()
        .AddTransient<IDnsClientService, DnsClientService>()
        .AddSingleton<ICredentialManagerApi, CredentialManagerApi>()
        .AddSingleton<ICredentialService, CredentialService>()
        .AddSingleton<IDiskVolumeService, DiskVolumeService>()
        .AddSingleton<IStorageService, StorageService>()
        ;
    }
}

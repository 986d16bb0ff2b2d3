/*
 * Registers the storage-management services, storage client, schema and link builders, table
 * initializer, backup replication job action and three policies in the dependency container. The
 * storage services are singletons, so one instance of each and any state it holds is shared for
 * the application's lifetime. The builders, initializer and job action are transient and are
 * created anew on each resolution. The configuration argument is not read here.
 */
using Cyverex.ServiceManager.Storage.Management;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Configuration;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Management.Actions;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Storage.Management.Policies;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Storage.Management.Extensions
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddStorageManagementServices(this IServiceCollection services, IConfiguration configuration)
        {         
            return services
                .AddSingleton<IStorageServiceFactory, StorageServiceFactory>()
               .AddSingleton<ILocalStorageService, LocalStorageService>()
               .AddSingleton<INetworkStorageService, NetworkStorageService>()
               .AddSingleton<IDeletedEntitiesService, DeletedEntitiesService>()
               .AddSingleton<IBackupSetService, BackupSetService>()
               .AddSingleton<IReplicationService, ReplicationService>()
               .AddTransient<IStorageClient, SmbShareClient>(storageClientType.Smb.ToString())
               .AddTransient<ISchemaBuilder, StorageMgmtSchemaBuilder>()
               .AddTransient<ILinkDefintionBuilder, StorageMgmtLinkBuilder>()
               .AddTransient<StorageMgmtTableInitializer>()
               .AddTransient<IStorageInitializer>(sp => sp.GetService<StorageMgmtTableInitializer>())
               .AddTransient<ITableSchemaBuilder>(sp => sp.GetService<StorageMgmtTableInitializer>())               
               .AddTransient<IJobAction, BackupReplicationAction>("cyverex.graph.backupReplicationActionConfig")
               .AddPolicy<ManagedStoragePolicy>()
               .AddPolicy<LocalStoragePolicy>()
               .AddPolicy<BackupSetManagementPolicy>();
        }
    }
}

/*
 * Wires the storage layer into the dependency injection container in one fluent chain. It binds
 * the "DeploySettings" configuration section, then registers database access, schema,
 * initialization, maintenance, migration, archive and link services. Several concrete classes are
 * registered once as singletons and then exposed under extra interfaces through factory lambdas,
 * so every interface shares one instance. The method returns the same collection, so callers can
 * keep chaining.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Init;
using Cyverex.ServiceManager.Storage.Maintenance;
using Cyverex.ServiceManager.Storage.Policies;
using Cyverex.ServiceManager.Storage.Schema;
using Cyverex.ServiceManager.Storage.SQL;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Extensions;

/// <summary>
/// Holds only the single extension method below, so other assemblies can add all storage
/// registrations with one call on their service collection.
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// The configuration argument is read only for the "DeploySettings" section. Any other settings
    /// reach these services through other registrations. Registration order matters for service
    /// types added more than once, such as ISchemaBuilder, ITableSchemaBuilder,
    /// IStorageInitializer, IInitializationTask and IContractUpgrader. The container hands out all
    /// of them when a collection is requested. A single resolve through the standard overloads gets
    /// the last one added, which for ISchemaBuilder is ArchiveDatabaseSchemaBuilder rather than
    /// SchemaBuilder, so reordering lines can change behaviour.
    /// </summary>
    public static IServiceCollection AddStorageServices(this IServiceCollection services, IConfiguration configuration)
    {
        // For ArchiveProvider, LinkService, StorageAlerts and MigrationService, each forwarding
        // lambda resolves the concrete singleton, so all interfaces share one instance and its
        // state. LinkService and MigrationService are also listed as transient IStorageInitializer
        // and IContractUpgrader, but they still return that same shared object.
        // StorageMaintenanceService works the other way: the class itself is transient, so each
        // forwarded interface resolve builds a new instance. The string arguments on job actions,
        // archive strategies, entity schemas and value generators tell same-interface
        // implementations apart, and the value generators are named by the EDM Guid and
        // DateTimeOffset kinds. ITransactionScope is the only scoped registration, so each scope
        // gets its own.
        return services
            .Configure<DeploySettings>(configuration.GetSection("DeploySettings"))
            .AddSingleton<ArchiveProvider>()
            .AddSingleton<IGraphProvider>(sp => sp.GetService<ArchiveProvider>())
            .AddSingleton<IArchiveProvider>(sp => sp.GetService<ArchiveProvider>())
            .AddSingleton<IDatabaseCommands, DatabaseCommands>()
            .AddSingleton<IDatabaseService, DatabaseService>()
            .AddSingleton<IDatabaseSecurityService, DatabaseSecurityService>()
            .AddTransient<IInitializationTask, ConfigStorageInitTask>()
            .AddTransient<IInsertRequest, InsertRequest>()
            .AddTransient<IQueryRequest, QueryRequest>()
            .AddTransient<IUpdateRequest, UpdateRequest>()
            .AddTransient<IDeleteRequest, DeleteRequest>()
            .AddTransient<IBulkCopyRequest, BulkCopyRequest>()
            .AddTransient<ICommandRequest, CommandRequest>()
            .AddTransient<IEntitySchema, EntitySchema>("table")
            .AddTransient<IEntitySchema, ViewEntitySchema>("view")
            .AddTransient<ISchemaBuilder, SchemaBuilder>()
            .AddTransient<IStorageInitializationService, StorageInitializationService>()
            .AddScoped<ITransactionScope, TransactionScope>()
            .AddSingleton<IQueryBuilder, QueryBuilder>()
            .AddSingleton<IUntypedRepository, UntypedRepository>()
            .AddSingleton<IDynamicRepository, DynamicRepository>()
            .AddSingleton<IEntitySchemaRegistry, EntitySchemaRegistry>()
            .AddSingleton<IJsonColumnConverter, JsonColumnConverter>()
            .AddSingleton<IKeyConverter, KeyConverter>()
            .AddSingleton<IEncryptionConverter, EncryptionConverter>()
            .AddSingleton<ISequentialGuidGenerator, SequentialGuidGenerator>()
            .AddSingleton<IDatabaseRetentionService, DatabaseRetentionService>()
            .AddSingleton<IDatabaseModelerFactory, DatabaseModelerFactory>()
            .AddSingleton<IModelerConditions, ModelerConditions>()
            .AddTransients<IStorageInitializer, ITableSchemaBuilder, CommonStorageInitializer>()
            .AddTransients<IStorageInitializer, ITableSchemaBuilder, ILinkDefintionBuilder, CoreStorageInitializer>()
            .AddSingleton<IStorageInitTracker, StorageInitTracker>()
            .AddSingleton<IServerInformationService, ServerInformationService>()
            .AddSingleton<LinkService>()
            .AddTransient<IStorageInitializer>(sp => sp.GetService<LinkService>())
            .AddSingleton<ILinkService>(sp => sp.GetService<LinkService>())
            .AddSingleton<IValueGenerator, UidValueGenerator>(EdmPrimitiveTypeKind.Guid.ToString())
            .AddSingleton<IValueGenerator, TimestampGenerator>(EdmPrimitiveTypeKind.DateTimeOffset.ToString())
            .AddSingleton<IDatabaseInitializer, DatabaseInitializer>()
            .AddSingleton<IDatabaseConnectionService, DatabaseConnectionService>()
            .AddSingleton<IDatabaseMetadata, DatabaseMetadata>()
            .AddSingleton<ILocalDbManager, LocalDbManager>()
            .AddSingleton<IDatabaseMaintainer, DatabaseMaintainer>()
            .AddSingleton<IStorageErrorRetry, StorageErrorRetry>()
            .AddSingleton<IColumnSelector, ColumnSelector>()
            .AddSingleton<IStorageErrorTranslator, StorageErrorTranslator>()
            .AddSingleton<IDatabaseSchema, DatabaseSchema>()
            .AddSingleton<IDataCopyService, DataCopyService>()
            .AddSingleton<IStorageAccessor, StorageAccessor>()
            .AddSingleton<IContainedLinks, ContainedLinks>()
            .AddSingleton<StorageAlerts>()
            .AddSingleton<IStorageAlerts>(sp => sp.GetService<StorageAlerts>())
            .AddSingleton<IInitializationTask>(sp => sp.GetService<StorageAlerts>())
            .AddSingleton<IDatabaseMonitor, DatabaseMonitor>()
            .AddSingleton<MigrationService>()
            .AddSingleton<IMigrationService>(sp => sp.GetService<MigrationService>())
            .AddTransient<IContractUpgrader>(sp => sp.GetService<MigrationService>())
            .AddSingleton<IPersistentSettings, PersistentSettings>()
            .AddSingleton<IDatabaseSettingsConfigurator, DatabaseSettingsConfigurator>()
            .AddSingleton<IDatabaseHealth, DatabaseHealth>()
            .AddSingleton<IDiagnosticsService, DiagnosticsService>()
            .AddSingleton<IFileStreamService, FileStreamService>()
            .AddSingleton<IComputedProperty, CategoryComputedProperty>()
            .AddPolicy<MaintenancePolicy>()
            .AddPolicy<StorageSettingsPolicy>()
            .AddPolicy<StorageMigrationPolicy>()
            .AddPolicy<MediaPolicy>()
            .AddPolicy<StorageActionsPolicy>()
            .AddPolicy<ArchiveDatabasePolicy>()
            .AddTransient<IJobAction, MaintenanceAction>("cyverex.graph.maintenanceActionConfig")
            .AddTransient<IJobAction, MigrationAction>("cyverex.graph.migrationActionConfig")
            .AddTransient<IJobAction, HealthCheckAction>("cyverex.graph.storageHealthActionConfig")
            .AddTransient<StorageMaintenanceService>()
            .AddTransient<IInitializationTask>(sp => sp.GetService<StorageMaintenanceService>())
            .AddTransient<IContractUpgrader>(sp => sp.GetService<StorageMaintenanceService>())
            .AddTransient<IStorageMaintenanceService>(sp => sp.GetService<StorageMaintenanceService>())
            .RegisterSingletonProvider<ExternalLinksRootProvider>()
            .RegisterSingletonProvider<ArcihiveRootProvider>()
            .AddSingleton<IExternalLinkService, ExternalLinkService>()
            .AddTransient<IArchiveDatabaseService, ArchiveDatabaseService>()
            .AddTransient<ISchemaBuilder, ArchiveDatabaseSchemaBuilder>()
            .AddTransient<ITableSchemaBuilder, ArchiveDatabaseTableSchemaBuilder>()
            .AddTransient<IStorageInitializer, ArchiveDatabaseStorageInitializer>()
            .AddPolicy<ArchiveReadOnlyAnnotationsPolicy>()
            .AddPolicy<ArchiveDatabaseActionPolicy>()
            .AddTransient<IJobAction, ArchiveUpgradeAction>("cyverex.graph.archiveUpgradeActionConfig")
            .AddTransient<IArchiveStrategy, SameServerArchiveStrategy>("sameServerCopy")
            .AddTransient<IArchiveStrategy, ForeignServerArchiveStrategy>("foreignServerCopy")
            .AddTransient<IArchiveStrategy, NoneArchiveStrategy>("none");
    }
}

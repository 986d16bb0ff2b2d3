/*
 * Wires the module's services into an IServiceCollection in one chained call, so a host calling
 * AddBackupServices gets every registration at once. Most entries are singletons and some are
 * transient. Several interfaces, such as the restore, link, change, access, creation and record
 * handlers, receive many implementations that consumers can resolve together as an enumerable. A
 * few concrete types are registered once and then exposed under further interfaces through
 * factories, so those interfaces share a single instance. Restore settings are bound from
 * configuration, and job actions are registered against string names that follow their config type
 * names.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Backup.Policies;
using Cyverex.ServiceManager.Backup.Restore;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Backup.Extensions
{
    /// <summary>
    /// Extension methods must live in a non-generic static class, which is why this type is static.
    /// The plain AddSingleton and AddTransient calls append entries without checking for existing
    /// ones. Calling AddBackupServices twice would therefore register every handler twice, and any
    /// enumerable of handlers would then contain duplicates.
    /// </summary>
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Add all backup related services
        /// </summary>
        public static IServiceCollection AddBackupServices(this IServiceCollection services, IConfiguration configuration)
        {
            // GetSection never returns null. A missing section yields an empty one, and
            // RestoreSettings then keeps its default property values. Configure defers binding
            // until the options are first requested, so configuration changes made before that
            // point are still seen.
            var section = configuration.GetSection("RestoreSettings");
            // Order in this chain matters. Resolving a single IRestoreHandler returns the last one
            // registered, RoleManagementPropHandler, while resolving all of them yields every
            // handler in the order listed, starting with AdRestoreHandler. IContractUpgrader gets
            // two entries: the shared DefaultJobs instance and a transient PartitionsUpgrader. The
            // factory lambdas call GetService on DefaultJobs and RestorePolicy, which resolves to
            // null unless those concrete types stay registered themselves. Keeping them registered
            // lets IDefaultBackupJobs, Policy and IManagementSystemCache share one instance each
            // with their concrete type.
            return services.Configure<RestoreSettings>(section)
                .AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
                .AddTransient<IStorageInitializer, BackupStorageInitializer>()
                .AddSingletons<IHistoryService, ISchemaCache, HistoryService>()
                .AddTransient<ISchemaBuilder, HistorySchemaBuilder>()
                .AddSingletons<IPartitionService, IInitializationTask, PartitionService>()
                .AddSingleton<IPartitionModeler, PartitionModeler>()
                .AddSingletons<IGraphComparator, ISchemaCache, GraphComparator>()
                .AddSingletons<IBackupGraphComparator, IBackupGraphComparatorInternal, BackupGraphComparator>()
                .AddSingleton<IEntityAdapter, EntityAdapter>()
                .AddSingleton<ILastStateWriter, LastStateWriter>()
                .AddSingleton<IHybridService, HybridService>()
                .AddSingleton<ICheckpointService, CheckpointService>()
                .AddSingleton<Common.Contracts.IPasswordGenerator, Common.PasswordGenerator>()
                .AddSingleton<IEntityRestorer, EntityRestorer>()
                .AddSingleton<IRestoreHandler, AdRestoreHandler>()
                .AddSingleton<IRestoreHandler, CompoundLinkRestoreHandler>()
                .AddSingleton<IRestoreHandler, PasswordHandler>()
                .AddSingleton<IRestoreHandler, OnPremDNHandler>()
                .AddSingleton<IRestoreHandler, HybridPropHandler>()
                .AddSingleton<IRestoreHandler, MailboxPropHandler>()
                .AddSingleton<IRestoreHandler, ExtensionAttrHandler>()
                .AddSingleton<IRestoreHandler, MailGroupHandler>()
                .AddSingleton<IRestoreHandler, TeamPropHandler>()
                .AddSingleton<IRestoreHandler, GuestHandler>()
                .AddSingleton<IRestoreHandler, CapRestoreHandler>()
                .AddSingleton<IRestoreHandler, AzureDomainPropHandler>()
                .AddSingleton<IRestoreHandler, ApplicationPropHandler>()
                .AddSingleton<IRestoreHandler, DefaultRestoreHandler>()
                .AddSingleton<IRestoreHandler, ValueFixupHandler>()
                .AddSingleton<IRestoreHandler, RoleManagementPropHandler>()
                .AddSingleton<IDeletionHandler, MailboxDeletionHandler>()
                .AddSingleton<IDeletionHandler, DefaultDeletionHandler>()
                .AddSingleton<ILinkRestoreHandler, ContainedLinkHandler>()
                .AddSingleton<ILinkRestoreHandler, AdLinkHandler>()
                .AddSingleton<ILinkRestoreHandler, ExchangeLinkHandler>()
                .AddSingleton<ILinkRestoreHandler, DynamicLinkHandler>()
                .AddSingleton<ILinkRestoreHandler, DefaultLinkHandler>()
                .AddSingleton<IChangeHandler, ActiveDirectoryChangeHandler>()
                .AddSingleton<IChangeHandler, AzureRoleChangeHandler>()
                .AddSingleton<IChangeHandler, DefaultChangeHandler>()
                .AddSingleton<IAccessHandler, TeamAccessHandler>()
                .AddSingleton<IAccessHandler, MailboxAccessHandler>()
                .AddSingleton<IAccessHandler, ApplicationAccessHandler>()
                .AddSingleton<IAccessHandler, CasMailboxAccessHandler>()
                .AddSingleton<IAccessHandler, DefaultAccessHandler>()
                .AddSingleton<ICreationHandler, AzureUserCreationHandler>()
                .AddSingleton<ICreationHandler, MailGroupCreationHandler>()
                .AddSingleton<ICreationHandler, RoleManagementCreationHandler>()
                .AddSingleton<ICreationHandler, ApplicationCreationHandler>()
                .AddSingleton<ICreationHandler, ServicePrincipalCreationHandler>()
                .AddSingleton<ICreationHandler, DefaultCreationHandler>()
                .AddSingleton<ILastStateHandler, DeletionHandler>()
                .AddSingleton<ILastStateHandler, DeltaPropsHandler>()
                .AddSingleton<ILastStateHandler, CreationTimestampHandler>()
                .AddSingleton<IRecordHandler, AnnotationRecordHandler>()
                .AddSingleton<IRecordHandler, AdRecordHandler>()
                .AddSingleton<IRecordHandler, AzureDomainRecordHandler>()
                .AddSingleton<IRecordHandler, HybridRecordHandler>()
                .AddSingleton<IRecordHandler, CorrelationRecordHandler>()
                .AddSingleton<IRecordHandler, RecordAuxParametersHandler>()
                .AddSingleton<IRecordHandler, ObjectLocationHandler>()
                .AddSingleton<IRecordHandler, SupplementaryRecordHandler>()
                .AddSingleton<ILastStateReader, LastStateReader>()
                .AddSingleton<ILiveObjectAccessor, LiveObjectAccessor>()
                .AddSingleton<ILiveEntityReader, LiveEntityReader>()
                .AddSingleton<ILinkRestorer, LinkRestorer>()
                .AddSingleton<IEntityCreator, EntityCreator>()
                .AddSingleton<IAwaiter, Awaiter>()
                .AddSingleton<IExchangeHelper, ExchangeHelper>()
                .AddSingleton<ICorrelationService, CorrelationService>()
                .AddSingleton<IUndeleteService, UndeleteService>()
                .AddSingleton<IRestoreService, RestoreService>()
                .AddSingleton<IBackupService, BackupService>()
                .AddSingleton<IPriorityBackup, PriorityBackup>()
                .AddSingleton<IRestorer, Restorer>()
                .AddSingleton<IRecycleBin, RecycleBin>()
                .AddSingleton<ILinkBackupService, LinkBackupService>()
                .AddSingleton<IDiscoveryService, DiscoveryService>()
                .AddSingleton<IRecordsCollector, RecordsCollector>()
                .AddSingleton<IDeletionService, DeletionService>()
                .AddSingleton<IObjectCounterService, ObjectCounterService>()
                .AddSingleton<IContainedRestorer, ContainedRestorer>()
                .AddSingleton<IBackupLocker, BackupLocker>()
                .AddSingleton<IRecreateHistoryService, RecreateHistoryService>()
                .AddSingleton<IExternalLinks, ExternalLinks>()
                .AddSingleton<IRestoreTracker, RestoreTracker>()
                .AddSingleton<IHashService, HashService>()
                .AddSingleton<IADMetadataService, ADMetadataService>()
                .AddSingleton<DefaultJobs>()
                .AddSingleton<IDefaultBackupJobs, DefaultJobs>(sp => sp.GetService<DefaultJobs>())
                .AddSingleton<IContractUpgrader, DefaultJobs>(sp => sp.GetService<DefaultJobs>())
                .AddTransient<IContractUpgrader, PartitionsUpgrader>()
                .AddSingleton<IRecordCategorizer, RecordCategorizer>()
                .AddSingleton<IRecordChangeProcessor, RecordChangeProcessor>()
                .AddTransient<IJobAction, BackupAction>("cyverex.graph.backupActionConfig")
                .AddTransient<IJobAction, ActiveDirectoryBackupAction>("cyverex.graph.activeDirectoryBackupActionConfig")
                .AddTransient<IJobAction, GroupPolicyBackupAction>("cyverex.graph.groupPolicyBackupActionConfig")
                .AddTransient<IJobAction, RestoreAction>("cyverex.graph.restoreActionConfig")
                .AddTransient<IJobAction, DiscoveryAction>("cyverex.graph.discoveryActionConfig")
                .AddTransient<IJobAction, UndeleteAction>("cyverex.graph.undeleteActionConfig")
                .AddTransient<IBackupCounters, BackupCounters>()
                .AddTransient<ILazyEntity, LazyEntity>()
                .AddPolicy<VersionHistoryPolicy>()
                .AddPolicy<HistoryNavigationPolicy>()
                .AddSingleton<RestorePolicy>()
                .AddSingleton<Policy.Contracts.Policy>(sp => sp.GetService<RestorePolicy>())
                .AddSingleton<IManagementSystemCache>(sp => sp.GetService<RestorePolicy>())
                .AddPolicy<PredefinedBackupPolicy>()
                .AddPolicy<UndeletePolicy>()
                .AddPolicy<HistoryRecordPolicy>()
                .AddPolicy<CheckpointPolicy>()
                .AddPolicy<HardDeletedPolicy>()
                .AddPolicy<HistorySecurityDescriptorPolicy>()
                .AddPolicy<BackupActionsValidationPolicy>()
                .AddPolicy<LastStatePolicy>()
                .AddSingleton<IRecordsReplay, RecordsReplay>()
                .AddSingleton<IPreservedRecords, PreservedRecords>()
                .RegisterSingletonProvider<HistoryRootProvider>()
                .RegisterSingletonProvider<ChangeAuditProvider>();
        }
    }
}

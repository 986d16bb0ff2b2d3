/*
 * Registers the forest recovery services with the dependency injection container and returns the
 * same collection so the call can be chained at startup. The "ForestHealthCheckSettings"
 * configuration section is bound to ForestHealthCheckSettings through the options pattern; a
 * missing section still yields an empty section, so defaults are bound. ForestJobsService and
 * RecoveryWorkflowFactory are registered once as concrete singletons, and their interfaces are
 * forwarded to them through factory lambdas, so every interface resolves to one shared instance.
 * ForestTableInitializer and RecoverySiteStorageInitializer are transient, so each interface
 * resolution creates a new object. Several interfaces get more than one registration, and those
 * are meant to be resolved as collections.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using Cyverex.ServiceManager.Policy.Contracts;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions
{
    /// <summary>
    /// Static extension class with one entry point, AddForestRecovery. The forwarding lambdas look
    /// up the concrete registration only when the service is resolved, so their place in the chain
    /// does not matter. For interfaces registered more than once, such as IStorageInitializer,
    /// ITableSchemaBuilder, ILinkDefintionBuilder and IJobAction, resolving a single instance
    /// returns the last registration, while resolving IEnumerable returns all of them in order.
    /// LocalStorageRetentionAction is registered both as a job action and as
    /// ILocalStorageRetentionService; because both are transient, each lookup creates a separate
    /// instance.
    /// </summary>
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Register Forest recovery dependencies
        /// </summary>
        /// <param name="services">Service collection to maintain service</param>
        /// <param name="configuration">Configuration contains configuration setting</param>
        /// <returns>Service collection to maintain service</returns>
        public static IServiceCollection AddForestRecovery(this IServiceCollection services, IConfiguration configuration)
        {
            //Get forest health check settings from configuration
            IConfigurationSection configurationSection = configuration.GetSection("ForestHealthCheckSettings");

            //Register forest root provider
            return services.RegisterSingletonProvider<ForestRootProvider>()
                //Policy registration
                //Register the system backup site policy to collect configuration data 
                .AddPolicy<Policies.SystemBackupPolicy>()
                //Register the system recovery site policy to collect configuration data 
                .AddPolicy<Policies.SystemRecoveryPolicy>()
                //Register the agent client policy.
                .AddPolicy<Policies.AgentClientPolicy>()
                //Register the backup verification messages policy
                .AddPolicy<Policies.VerificationMessagesPolicy>()
                //Register the recovery settings policy
                .AddPolicy<Policies.RecoverySettingsPolicy>()
                //Register the agent settings policy
                .AddPolicy<Policies.AgentSettingsPolicy>()
                //Binding forest settings from configuration
                .Configure<ForestHealthCheckSettings>(configurationSection)
                //Forest Jobs Service
                .AddSingleton<ForestJobsService>()
                .AddSingleton<IInitializationTask, ForestJobsService>(e => e.GetService<ForestJobsService>())
                .AddSingleton<IForestJobsService, ForestJobsService>(e => e.GetService<ForestJobsService>())
                /// Templates to provide actions and stages
                .AddSingleton<IForestJobsTemplates, ForestJobsTemplates>()
                /// Recovery workflow factory
                .AddSingleton<RecoveryWorkflowFactory>()
                .AddSingleton<IRecoveryWorkflowFactory, RecoveryWorkflowFactory>(e => e.GetService<RecoveryWorkflowFactory>())
                .AddSingleton<IJobWorkflowFactory, RecoveryWorkflowFactory>(e => e.GetService<RecoveryWorkflowFactory>())
                /// Agent services
                .AddSingleton<IAgentClientService, Agent.AgentClientService>()
                .AddSingleton<IAgentTaskService, Agent.AgentTaskService>()
                ///Forest storage Initializer
                .AddTransient<ForestTableInitializer>()
                .AddTransient<IStorageInitializer>(sp => sp.GetService<ForestTableInitializer>())
                .AddTransient<ITableSchemaBuilder>(sp => sp.GetService<ForestTableInitializer>())
                /// Recovery site storage initializer
                .AddTransient<RecoverySiteStorageInitializer>()
                .AddTransient<IStorageInitializer>(sp => sp.GetService<RecoverySiteStorageInitializer>())
                .AddTransient<ITableSchemaBuilder>(sp => sp.GetService<RecoverySiteStorageInitializer>())
                /// Recovery Workflow
                .AddTransient<IRecoveryWorkflow, RecoveryWorkflow>()
                /// Action services
                .AddSingleton<IRecoverySiteService, Action.RecoverySiteService>()
                .AddSingleton<IBpaSeverityMapper, BpaSeverityMapper>()
                .AddSingleton<IBackupMetadata, BackupMetadata>()
                .AddSingleton<ISystemJobExecutor, SystemJobExecutor>()
                .AddSingleton<IHostDiscoveryService, HostDiscoveryService>()
                .AddSingleton<IDomainControllerService, DomainControllerService>()
                .AddSingleton<IBackupStorageService, BackupStorageService>()
                .AddSingleton<IForestBackupLookup, ForestBackupLookup>()
                .AddSingleton<IBackupValidator, BackupValidator>()
                /// Entity migration
                .AddTransient<IContractUpgrader, ForestEntityUpgrader>()
                //Job actions
                .AddTransient<IJobAction, Action.SystemBackupAction>("cyverex.graph.systemBackupActionConfig")
                .AddTransient<IJobAction, Action.UploadBackupAction>("cyverex.graph.uploadBackupActionConfig")
                .AddTransient<IJobAction, Action.AccessStoragesAction>("cyverex.graph.accessStoragesActionConfig")
                .AddTransient<IJobAction, Action.AccessBackupAction>("cyverex.graph.accessBackupActionConfig")
                .AddTransient<IJobAction, Action.InPlaceRestoreAction>("cyverex.graph.inPlaceRestoreActionConfig")
                .AddTransient<IJobAction, Action.AuthoritativeRestoreAction>("cyverex.graph.authoritativeRestoreActionConfig")
                .AddTransient<IJobAction, Action.RaiseRidPoolAction>("cyverex.graph.raiseRidPoolActionConfig")
                .AddTransient<IJobAction, Action.StopControllerIsolationAction>("cyverex.graph.disableIsolationActionConfig")
                .AddTransient<IJobAction, Action.IsolateControllerAction>("cyverex.graph.enableIsolationActionConfig")
                .AddTransient<IJobAction, Action.DisableGlobalCatalogAction>("cyverex.graph.disableGlobalCatalogActionConfig")
                .AddTransient<IJobAction, Action.EnableGlobalCatalogAction>("cyverex.graph.enableGlobalCatalogActionConfig")
                .AddTransient<IJobAction, Action.StartActiveDirectoryAction>("cyverex.graph.startActiveDirectoryActionConfig")
                .AddTransient<IJobAction, Action.WaitActiveDirectoryAction>("cyverex.graph.waitActiveDirectoryActionConfig")
                .AddTransient<IJobAction, Action.PostRestoreAction>("cyverex.graph.postRestoreActionConfig")
                .AddTransient<IJobAction, Action.BackupInfoAction>("cyverex.graph.backupInfoActionConfig")
                .AddTransient<IJobAction, Action.InstallActiveDirectoryAction>("cyverex.graph.installActiveDirectoryActionConfig")
                .AddTransient<IJobAction, Action.RenameComputerAction>("cyverex.graph.renameComputerActionConfig")
                .AddTransient<IJobAction, Action.RebootAction>("cyverex.graph.rebootActionConfig")
                .AddTransient<IJobAction, Action.ResetComputerPasswordAction>("cyverex.graph.resetComputerPasswordActionConfig")
                .AddTransient<IJobAction, Action.NetworkAdapterAction>("cyverex.graph.networkAdapterActionConfig")
                .AddTransient<IJobAction, Action.ResetDomainTrustsAction>("cyverex.graph.resetDomainTrustActionConfig")
                .AddTransient<IJobAction, Action.ResetKrbtgtPasswordAction>("cyverex.graph.resetKrbtgtPasswordActionConfig")
                .AddTransient<IJobAction, Action.ResetAdminAccountPasswordAction>("cyverex.graph.resetAdminAccountPasswordActionConfig")
                .AddTransient<IJobAction, Action.CollectionBackupAction>("cyverex.graph.controllersBackupActionConfig")
                .AddTransient<IJobAction, Action.StorageInfoAction>("cyverex.graph.storageInfoActionConfig")
                .AddTransient<IJobAction, Action.UpdateHostConfigAction>("cyverex.graph.updateHostActionConfig")
                .AddTransient<IJobAction, Action.LocalStorageRetentionAction>("cyverex.graph.localStorageRetentionActionConfig")
                .AddTransient<IJobAction, Action.CollectionRecoveryAction>("cyverex.graph.controllersRecoveryActionConfig")
                .AddTransient<IJobAction, Action.ForestRecoveryAction>("cyverex.graph.forestRecoveryActionConfig")
                .AddTransient<IJobAction, Action.MetadataCleanupAction>("cyverex.graph.metadataCleanupActionConfig")
                .AddTransient<IJobAction, Action.DnsCleanupAction>("cyverex.graph.dnsCleanupActionConfig")
                .AddTransient<IJobAction, Action.AlternateRestoreAction>("cyverex.graph.alternateRestoreActionConfig")
                .AddTransient<IJobAction, Action.PromoteControllerAction>("cyverex.graph.promoteControllerActionConfig")
                .AddTransient<IJobAction, Action.DemoteControllerAction>("cyverex.graph.demoteControllerActionConfig")
                .AddTransient<IJobAction, Action.BackupDiscoveryAction>("cyverex.graph.backupDiscoveryActionConfig")
                .AddTransient<IJobAction, Action.AuthoritativeSysvolRestoreAction>("cyverex.graph.authoritativeSysvolRestoreActionConfig")
                .AddTransient<IJobAction, Action.CompleteRestoreAction>("cyverex.graph.completeRestoreActionConfig")
                .AddTransient<IJobAction, Action.StartReplicationServiceAction>("cyverex.graph.startReplicationServiceActionConfig")
                .AddTransient<IJobAction, Action.WaitStageAction>("cyverex.graph.waitRecoveryStageActionConfig")
                .AddTransient<IJobAction, Action.SeizeRolesAction>("cyverex.graph.seizeRolesActionConfig")
                .AddTransient<IJobAction, Action.InstallADDSFeatureAction>("cyverex.graph.installADDSFeatureActionConfig")
                .AddTransient<IJobAction, Action.ConfigureNetBIOSAction>("cyverex.graph.configureNetBIOSActionConfig")
                .AddTransient<IJobAction, Action.DnsForwardersAction>("cyverex.graph.dnsForwardersActionConfig")
                .AddTransient<IJobAction, Action.DnsDelegationAction>("cyverex.graph.dnsDelegationActionConfig")
                .AddTransient<IJobAction, Action.RestartADServicesAction>("cyverex.graph.restartADServicesActionConfig")
                .AddTransient<IJobAction, RecoverySiteShutdownAction>("cyverex.graph.recoverySiteShutdownActionConfig")
                .AddTransient<IJobAction, Action.InitialReplicationAction>("cyverex.graph.initialReplicationActionConfig")
                .AddTransient<IJobAction, Action.WindowsUpdateAction>("cyverex.graph.configureWindowsUpdateActionConfig")
                .AddTransient<IJobAction, Action.StandbyForestRecoveryAction>("cyverex.graph.standbyForestRecoveryActionConfig")
                .AddTransient<IJobAction, Action.HostDiscoveryAction>("cyverex.graph.hostDiscoveryActionConfig")
                .AddTransient<IJobAction, Action.PrepareStanbyForestAction>("cyverex.graph.prepareStandbyForestActionConfig")
                .AddTransient<IJobAction, Action.StandbyForestRecoveryCompletionAction>("cyverex.graph.standbyForestRecoveryCompletionActionConfig")
                .AddTransient<IJobAction, Action.ForestHealthCheckAction>("cyverex.graph.forestHealthCheckActionConfig")
                .AddTransient<IJobAction, Action.BackupDownloadAction>("cyverex.graph.backupDownloadActionConfig")
                .AddTransient<IJobAction, Action.EnsureBitLockerAction>("cyverex.graph.ensureBitLockerActionConfig")
                .AddTransient<ILocalStorageRetentionService, Action.LocalStorageRetentionAction>()
                //Contracts services
                .AddTransient<ISchemaBuilder, Schema.ForestRecoverySchemaBuilder>()
                .AddTransient<ILinkDefintionBuilder, Schema.ForestRecoveryLinkBuilder>()
                .AddTransient<ILinkDefintionBuilder, Schema.RecoverySiteLinkBuilder>();
        }
    }

}

/*
 * Registers the audit module's services in the dependency injection container and binds
 * AuditSettings to the configuration section of the same name. Most services are singletons, while
 * the schema builders, storage builders, job actions and counters are transient and created anew
 * on each resolution. Several interfaces get more than one implementation, either as a plain list
 * or as registrations passed a string key. The method must run during container setup, before
 * anything resolves audit services.
 */
using System.Net.Http;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Audit.Policies;
using Cyverex.ServiceManager.Audit.Schema;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Polly;
using static Ensure.That.Ensure;

namespace Cyverex.ServiceManager.Audit.Extensions;

/// <summary>
/// For internal use. You can add additional documentation by updating the associated markdown file
/// </summary>
public static class ServiceCollectionExtension
{
    public static IServiceCollection AddAuditServices(this IServiceCollection services,
        IConfiguration configuration)
    {
        // If the section is missing, GetSection still returns an empty section, so AuditSettings
        // binds with default values.
        var section = configuration.GetSection("AuditSettings");

        // The three IWindowsLogConverter registrations have no key, so resolving the enumerable
        // returns all three in registration order. Log matchers, job actions and unified
        // transformers are passed string keys: short source names, Graph action type names, or
        // AuditLogRecordType names via ToString. LogCollectionAction sits under three action
        // types. DefaultAuditJobs is registered once as itself, and the IDefaultAuditJobs and
        // IContractUpgrader factories resolve that same singleton, so both interfaces share one
        // instance. Removing the concrete registration would make those factories return null.
        services
        // Settings
        .Configure<AuditSettings>(section)
        // Schema
        .AddTransient<ISchemaBuilder, AuditSchemaBuilder>()
        .AddTransient<ILinkDefintionBuilder, LinkDefintionBuilder>()
        // Audit service
        .AddSingleton<IAuditService, AuditService>()
        .AddSingleton<IOfficeAuditService, OfficeAuditService>()
        .AddSingleton<IAdAuditService, AdAuditService>()
        // Log Readers
        .AddSingleton<IAzureLogReader, AzureLogReader>()
        .AddSingleton<IWindowsLogReader, WindowsLogReader>()
        .AddSingleton<IUnifiedLogReader, UnifiedLogReader>()
        .AddSingleton<Cyverex.ServiceManager.Audit.Contracts.Services.IExchangeAdminLogReader, ExchangeAdminLogReader>()
        .AddSingleton<Cyverex.ServiceManager.Audit.Contracts.Services.IExchangeUnifiedLogReader, ExchangeUnifiedLogReader>()
        // Exchange Event Filter
        .AddSingleton<IExchangeEventFilter, ExchangeEventFilter>()
        // Windows Log Converters
        .AddSingleton<IWindowsLogProcessor, WindowsLogProcessor>()
        .AddSingleton<IWindowsLogConverter, AccountEventConverter>()
        .AddSingleton<IWindowsLogConverter, DSAccessEventConverter>()
        .AddSingleton<IWindowsLogConverter, AdminEventConverter>()
        .AddSingleton<ICategorizer, Categorizer>()
        // Storage
        .AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
        .AddTransient<IStorageInitializer, AuditStorageInitializer>()
        // Collector Services
        .AddSingleton<IWindowsCollectorService, WindowsCollectorService>()
        .AddSingleton<IUnifiedCollectorService, UnifiedCollectorService>()
        .AddSingleton<IExchangeEventCollectorService, ExchangeEventCollectorService>()
        .AddSingleton<IAzureCollectorService, AzureCollectorService>()
        .AddSingleton<ICollectorFactory, CollectorFactory>()
        // Log Matchers
        .AddSingleton<ILogMatcher, DefaultLogMatcher>("Default")
        .AddSingleton<ILogMatcher, AzureCoreMatcher>("AzureAD")
        .AddSingleton<ILogMatcher, TeamsMatcher>("Teams")
        .AddSingleton<ILogMatcher, ExchangeMatcher>("EXO")
        .AddSingleton<ILogMatcher, ActiveDirectoryMatcher>("AD")
        // Other
        .AddSingleton<IAzureResourceMatcher, AzureResourceMatcher>()
        .AddSingleton<IInitiatorLookupService, InitiatorLookupService>()
        .AddSingleton<IAzureNativeLogConverter, AzureNativeLogConverter>()
        .AddSingleton<DefaultAuditJobs>()
        .AddSingleton<IDefaultAuditJobs, DefaultAuditJobs>(sp => sp.GetService<DefaultAuditJobs>())
        .AddSingleton<IContractUpgrader, DefaultAuditJobs>(sp => sp.GetService<DefaultAuditJobs>())
        .AddSingleton<IReconcileService, ReconcileService>()
        // Audit Info
        .AddSingleton<IAuditIdentityLookup, AuditIdentityLookup>()
        .AddSingleton<IExchangeIdentityLookup, ExchangeIdentityLookup>()
        // Initialization
        .AddSingleton<IInitializationTask, CategoriesInitialization>()
        // Collection Actions
        .AddTransient<IJobAction, LogCollectionAction>("cyverex.graph.azureAuditLogCollectionAction")
        .AddTransient<IJobAction, LogCollectionAction>("cyverex.graph.office365UnifiedLogCollectionAction")
        .AddTransient<IJobAction, LogCollectionAction>("cyverex.graph.activeDirectoryLogCollectionAction")
        .AddTransient<IJobAction, InitiatorDiscoveryAction>("cyverex.graph.initiatorDiscoveryAction")
        .AddTransient<IJobAction, ExchangeLogCollectionAction>("cyverex.graph.exchangeOnlineLogCollectionAction")
        .AddTransient<IAuditCounters, AuditCounters>()
        .AddSingleton<IAuditCorrelationCache, AuditCorrelationCache>()
        // Unified Log Converters
        .AddSingleton<IDefaultUnifiedTransformer, UnifiedLogTransformer>()
        .AddSingleton<IUnifiedLogTransformer, TeamsTransformer>(AuditLogRecordType.MicrosoftTeams.ToString())
        .AddSingleton<IUnifiedLogTransformer, ExchangeTransformer>(AuditLogRecordType.ExchangeAdmin.ToString())
        .AddSingleton<IUnifiedLogTransformer, AzureUnifiedTransformer>(AuditLogRecordType.AzureActiveDirectory.ToString())
        .AddSingleton<JsonConverter, UnifiedConverter>()
        // Policies
        .AddPolicy<PredefinedJobPolicy>()
        .AddPolicy<InitiatorPolicy>()
        .AddPolicy<AuditActionsValidationPolicy>()
        .AddPolicy<EventsDiscoveryPolicy>()
        .AddPolicy<RecordAuditPolicy>()
        .AddPolicy<ExportChangeRecordPolicy>();

        // The same collection is returned so calls can be chained.
        return services;
    }
}

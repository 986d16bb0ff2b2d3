/*
 * Registers the Active Directory graph components with the dependency injection container in one
 * fluent chain and returns the same collection so callers can keep chaining. Settings come from
 * the configuration section named ADSettings. Most services are singletons. Several concrete
 * classes are registered once and then exposed under more interfaces through factory delegates, so
 * every such interface resolves to that one shared instance. The GPO report, restore and converter
 * services, the run-as service and DomainCredentialsInitialization are transient, so each
 * resolution builds a new object.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Converters;
using Cyverex.ServiceManager.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Policies;
using Cyverex.ServiceManager.ActiveDirectory.Providers;
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.ActiveDirectory.Extensions;

/// <summary>
///     Service collection extension.
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    ///     Adds the AD ADG services.
    /// </summary>
    /// <param name="services">The services.</param>
    /// <param name="configuration">The configuration.</param>
    public static IServiceCollection AddAdGraphServices(this IServiceCollection services, IConfiguration configuration)
    {
        // GetSection does not return null for a missing key; it returns an empty section. In that
        // case the ADSettings options bind with no values from configuration, and registration
        // still succeeds.
        var section = configuration.GetSection("ADSettings");

        // Order matters for the interface aliases. For example, AdSchemaManager is added as a
        // singleton first, and then IAdSchemaManager, IInitializationTask and IAdSchemaLookup each
        // resolve it through GetService. All three therefore receive the same object rather than
        // three copies. IInitializationTask ends up with two registrations: the AdSchemaManager
        // alias and the transient DomainCredentialsInitialization. Resolving
        // IEnumerable<IInitializationTask> yields both, in registration order. Resolving a single
        // IInitializationTask yields the later one. The policy registrations go through the
        // collection extension AddPolicy, one call per policy type.
        return
            services
                .Configure<ADSettings>(section)
                .AddSingleton<IGraphProvider, AdProvider>()
                .AddSingleton<AdSchemaBuilder>()
                .AddSingleton<ISchemaBuilder>(sp => sp.GetService<AdSchemaBuilder>())
                .AddSingleton<IAdProviderModel>(sp => sp.GetService<AdSchemaBuilder>())
                .AddSingleton<AdProviderSchema>()
                .AddSingleton<IAdProviderSchema>(sp => sp.GetService<AdProviderSchema>())
                .AddSingleton<IAdSchemaHolder>(sp => sp.GetService<AdProviderSchema>())
                .AddSingleton<IPropertyConverter, PropertyConverter>()
                .AddSingleton<AdDomainManager>()
                .AddSingleton<IAdDomainManager>(sp => sp.GetService<AdDomainManager>())
                .AddSingleton<IManagementSystemCache>(sp => sp.GetService<AdDomainManager>())
                .AddSingleton<IConnectionService, ConnectionService>()
                .AddSingleton<IRecycleBin, RecycleBin>()
                .AddSingleton<AdSchemaManager>()
                .AddSingleton<IAdSchemaManager>(sp => sp.GetService<AdSchemaManager>())
                .AddSingleton<IInitializationTask>(sp => sp.GetService<AdSchemaManager>())
                .AddSingleton<IAdSchemaLookup>(sp => sp.GetService<AdSchemaManager>())
                .AddSingleton<ILookupService, Lookup.LookupService>()
                .AddSingleton<IReplMetadata, ReplMetadata>()
                .AddSingleton<IReplicationService, ReplicationService>()
                .AddSingleton<ISidLookupService, Lookup.SidLookupService>()
                .AddSingleton<IDirectoryLookupService, Lookup.DirectoryLookupService>()
                .AddSingleton<IAdCredentialsValidator, AdCredentialsValidator>()
                .AddTransient<IInitializationTask, DomainCredentialsInitialization>()
                .AddSingleton<IActiveDirectoryAlerting, ActiveDirectoryAlerting>()
                .AddSingleton<ISecurityDescriptorConverter, SecurityDescriptorConverter>()
                .AddSingleton<IDnsRecordConverter, DnsRecordConverter>()
                .AddSingleton<IDistinguishedNameParser, DistinguishedNameParser>()
                .AddSingleton<IPartitionLookup, PartitionLookup>()
                .AddTransient<IGpoReportService, GpoReportService>()
                .AddTransient<IGpoRestoreService, GpoRestoreService>()
                .AddTransient<IGpoRegistryRestoreService, GpoRegistryRestoreService>()
                .AddTransient<IGpoSettingsConverter, GpoSettingsConverter>()
                .AddTransient<IGpoSecurityRestoreService, GpoSecurityRestoreService>()
                .AddTransient<IGpoAuditRestoreService, GpoAuditRestoreService>()
                .AddTransient<IGpoPreferencesRestoreService, GpoPreferencesRestoreService>()
                .AddTransient<IGpoScriptsRestoreService, GpoScriptsRestoreService>()
                .AddTransient<IRunAsService, RunAsService>()
                .RegisterSingletonProvider<AdSingletonProvider>()
                .AddPolicy<ManagedDomainPolicy>()
                .AddPolicy<AdPathPolicy>()
                .AddPolicy<PasswordPolicy>()
                .AddPolicy<AccountControlPolicy>()
                .AddPolicy<SamAccountTypePolicy>()
                .AddPolicy<GroupTypePolicy>()
                .AddPolicy<DomainControllerPolicy>()
                .AddPolicy<ReplicationPolicy>()
                .AddPolicy<DomainCredentialsPolicy>()
                .AddPolicy<DeletedObjectsPolicy>()
                .AddPolicy<LookupPolicy>()
                .AddPolicy<EnumeratePartitionsPolicy>()
                .AddPolicy<RecycleBinEnabledPolicy>()
                .AddPolicy<ParentGuidPolicy>()
                .AddPolicy<SecurityDescriptorPolicy>()
                .AddPolicy<DomainAuditPolicy>()
                .AddPolicy<PartitionsNavigationPolicy>()
                .AddPolicy<MetadataPolicy>()
                .AddPolicy<UserCannotChangePasswordPolicy>()
                .AddPolicy<LocationPolicy>()
                .AddPolicy<TrustedDomainPolicy>()
                .AddPolicy<DnsRecordPolicy>()
                .AddPolicy<GpoPolicy>()
                .AddPolicy<GpoLinksPolicy>()
                .AddPolicy<UserLoginPolicy>();
    }
}

/*
 * Wires the Office 365 and Microsoft Graph side of the service manager into a dependency injection
 * container in one chained call. It binds two configuration sections to options types. It adds
 * singletons for token handling, Graph and Azure clients, schema building, tenant and consent
 * services, a run of policies, serialization, batching and translation, plus a few transient
 * services. Some concrete singletons are registered once and then exposed under several interfaces
 * through factory lambdas, so every consumer of those interfaces shares one instance and its
 * state. The host must call it before building the service provider for these types to resolve.
 */
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Azure;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.ObjectLocation;
using Cyverex.ServiceManager.Office365.Policies;
using Cyverex.ServiceManager.Office365.Providers;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph;
using IEntityTranslator = Cyverex.ServiceManager.Provider.Contracts.IEntityTranslatorHandler;

namespace Cyverex.ServiceManager.Office365.Extensions;

/// <summary>
/// Static holder for the extension method; it keeps no state, so each call only adds registrations
/// to the collection passed in.
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// Takes the root configuration and reads the GraphSettings and ManagementApplication sections
    /// from it; GetSection returns an empty section rather than null when a key is absent, so
    /// missing settings leave those options at their defaults instead of failing here. Calling it
    /// twice adds each AddSingleton and AddTransient registration twice.
    /// </summary>
    public static IServiceCollection AddMsGraphServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Returns the same collection so callers can keep chaining. TokenCache and
        // RoleEntityTranslatorHandler are resolved through GetService in the lambdas, so
        // ITokenCache and IManagementSystemCache share one cache, and the role handler answers
        // both its interfaces. Three IEntityTranslator registrations accumulate: resolving
        // IEnumerable of it yields all three in registration order (role, DNS record, domain),
        // while resolving a single one yields the last, DomainTranslatorHandler, so reordering
        // these lines changes that result. CredentialUpgrader and BulkReader are transient and get
        // a new instance per resolution.
        return services
            .Configure<GraphSettings>(configuration.GetSection("GraphSettings"))
            .Configure<ManagementApplication>(configuration.GetSection("ManagementApplication"))
            .AddSingleton<IMsGraphSchema, MsGraphSchema>()
            .AddSingleton<IGraphClientFactory, GraphClientFactory>()
            .AddSingleton<IV1TokenProvider, V1TokenProvider>()
            .AddSingleton<IV2TokenProvider, V2TokenProvider>()
            .AddSingleton<Providers.TokenCache>()
            .AddSingleton<ITokenCache>(s => s.GetService<Providers.TokenCache>())
            .AddSingleton<IManagementSystemCache>(s => s.GetService<Providers.TokenCache>())
            .AddSingleton<ISchemaBuilder, OfficeSchemaBuilder>()
            .AddSingleton<IGraphProvider, MsGraphProvider>()
            .AddSingleton<ISingletonProvider, MsGraphSingletonProvider>()
            .AddSingleton<IConsentService, ConsentService>()
            .AddSingleton<ITenantService, TenantService>()
            .AddSingleton<IAuthenticationUrl, AuthenticationUrl>()
            .AddSingleton<IGraphRetryHandler, GraphRetryHandler>()
            .AddSingleton<IAzureAuthChecker, AzureAuthChecker>()
            .AddSingleton<IExoAuthChecker, ExoAuthChecker>()
            .AddSingleton<ITokenService, TokenService>()
            .AddSingleton<IDeviceCodeService, DeviceCodeService>()
            .AddSingleton<Azure.IAzureClientFactory, Azure.AzureClientFactory>()
            .AddSingleton<IAzurePrincipalService, AzurePrincipalService>()
            .AddSingleton<IAzureEntityConverter, AzureEntityConverter>()
            .AddSingleton<IOfficeCredentialsValidator, OfficeCredentialsValidator>()
            .AddSingleton<IObjectLocationService, ObjectLocationService>()
            .AddSingleton<IAzureDirectoryClientFactory, AzureDirectoryClientFactory>()
            .AddPolicy<CrawlerPolicy>()
            .AddPolicy<LicenseUpdatePolicy>()
            .AddPolicy<OfficeLocationPolicy>()
            .AddPolicy<GuestUserPolicy>()
            .AddPolicy<SystemIdPolicy>()
            .AddPolicy<OfficePathPolicy, ISchemaCache>()
            .AddPolicy<SearchPolicy>()
            .AddPolicy<SyncStatusPolicy>()
            .AddPolicy<ManagedTenantPolicy>()
            .AddPolicy<AppAssignmentPolicy>()
            .AddPolicy<ConditionalAccessPolicy>()
            .AddPolicy<MfaMethodsPolicy>()
            .AddPolicy<MfaStatsPolicy>()
            .AddPolicy<OfficeLicenseSkuDisplayNamePolicy>()
            .AddPolicy<ServicePrincipalPolicy>()
            .AddPolicy<TenantCredentialsPolicy>()
            .AddPolicy<ScopedRolePolicy>()
            // .AddPolicy<AzureRolesPolicy>() // left out: built on a request subsystem no part holds (README)
            .AddPolicy<RoleManagementPolicy>()
            // .AddPolicy<RoleManagementVersionHistoryPolicy>() // left out: built on a request subsystem no part holds (README)
            .AddPolicy<RoleDefinitionIdPolicy>()
            .AddPolicy<RoleManagementAnnotationsPolicy>()
            // .AddPolicy<AzureDomainsPolicy>() // left out: built on a request pipeline no part holds (README)
            .AddPolicy<AppRegistrationPolicy>()
            .AddSingleton<ISerializer, GraphSerializer>()
            .AddSingleton<IBatchExecutor, BatchExecutor>()
            .AddSingleton<IServiceEndpoints, ServiceEndpoints>()
            .AddSingleton<IGraphRequestCaller, GraphRequestCaller>()
            .AddSingleton<IGraphErrorTranslator, GraphErrorTranslator>()
            .AddSingleton<IPathTranslator, PathTranslator>()
            .AddSingleton<RoleEntityTranslatorHandler>()
            .AddSingleton<IEntityTranslator>(
                s => s.GetService<RoleEntityTranslatorHandler>())
            .AddSingleton<IRolePathTranslatorHandler>(
                s => s.GetService<RoleEntityTranslatorHandler>())
            .AddSingleton<IEntityTranslator, DnsRecordTranslatorHandler>()
            .AddSingleton<IEntityTranslator, DomainTranslatorHandler>()
            .AddSingleton<IRecycleBin, RecycleBin>()
            .AddSingleton<IInitializationTask, TenantCredentialsInitialization>()
            .AddSingleton<IPermissionsLookup, PermissionsLookup>()
            .AddTransient<IContractUpgrader, CredentialUpgrader>()
            .AddTransient<IBulkReader, BulkReader>()
            .AddSingleton<IApplicationVaService, ApplicationVaService>();
    }
}

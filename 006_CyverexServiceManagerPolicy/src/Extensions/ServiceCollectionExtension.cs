using Cyverex.ServiceManager.Policy.Anr;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Policy.Extensions;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddPolicyServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Each AddPolicy call registers a policy type. A second type argument also exposes the
        // policy as ISchemaCache, so its cache can be reset, for example through
        // ReadOnlyPolicy.ResetAsync. PolicyEngine is registered last as a singleton; it skips the
        // BuiltinPolicies that the PolicyOptions section disables.
        return services
            .Configure<PolicyOptions>(configuration.GetSection(nameof(PolicyOptions)))
            .AddSingleton<IDataAnnotationsValidator, DataAnnotationsValidator>()
                .AddPolicy<ObjectPropertiesValidationPolicy>()
                .AddPolicy<AttributeSchemaValidationPolicy>()
                .AddPolicy<DefaultObjectPathPolicy>()
                .AddPolicy<AnrSearchPolicy>()
                .AddPolicy<ShowInAdvancedViewPolicy>()
                .AddPolicy<CensorPolicy, ISchemaCache>()
                .AddPolicy<ReadOnlyPolicy, ISchemaCache>()
                .AddPolicy<BuiltInEntityPolicy>()
                .AddPolicy<UserCategoriesPolicy>()
                .AddPolicy<ObjectNamePolicy, ISchemaCache>()
                .AddPolicy<OrderPolicy, ISchemaCache>()
                .AddPolicy<CredentialsPolicy>()
            .AddSingleton<IPolicyEngine, PolicyEngine>();
    }
}

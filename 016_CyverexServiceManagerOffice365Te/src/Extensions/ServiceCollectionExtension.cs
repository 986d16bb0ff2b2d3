using System.Runtime.CompilerServices;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Office365.Teams.Contracts;
using Cyverex.ServiceManager.Office365.Teams.Policies;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Office365.Teams.Extensions
{
    /// <summary>
    /// Service collection extensions for teams module dependencies.
    /// </summary>
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Adds office teams dependencies.
        /// </summary>
        /// <param name="services">The service collection.</param>
        /// <param name="configuration">THe configuration</param>
        /// <returns>The updated service collection.</returns>
        public static IServiceCollection AddTeamsServices(this IServiceCollection services, IConfiguration configuration)
        {
            // Client factory and discovery are singletons and are shared across requests; the
            // schema builder is transient, so each resolution gets a new instance.
            return services
                .AddSingleton<ITeamsClientFactory, TeamsClientFactory>()
                .AddSingleton<ILyncDiscovery, LyncDiscovery>()
                .AddTransient<ISchemaBuilder, TeamsSchemaBuilder>()
                .AddPolicy<TeamsSearchPolicy>()
                .AddPolicy<TeamsStatusPolicy>()
                .AddPolicy<TeamsUpdatePolicy>()
                ;
        }
    }
}

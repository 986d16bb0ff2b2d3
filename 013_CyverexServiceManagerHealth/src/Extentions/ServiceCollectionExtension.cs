/*
 * Registers the service and database checks with the health check system. Both carry the "ready"
 * tag, so the /health/ready endpoint runs them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyverex.ServiceManager.Health.Extentions
{
    public static class ServiceCollectionExtension
    {

        public static IServiceCollection AddHealths(this IServiceCollection services)
        {
            var builder=services.AddHealthChecks();

            builder.AddCheck<ServiceHealthCheck>("service", tags: new string[] { "ready" });
            builder.AddCheck<DatabaseHealthCheck>("database", tags: new string[] { "ready" });

            return services;
        }
    }
}

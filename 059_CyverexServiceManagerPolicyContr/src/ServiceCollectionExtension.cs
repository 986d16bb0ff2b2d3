/*
 * Extension methods that register a policy as a singleton under the Policy service type: by type,
 * by type plus an extra service type, or through a factory.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Policy.Contracts
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddPolicy<T>(this IServiceCollection services) where T : Policy
        {
            // Each call adds another entry under Policy rather than replacing one, so resolving
            // IEnumerable<Policy> returns every registered policy.
            return services.AddSingleton<Policy, T>();
        }

        public static IServiceCollection AddPolicy<T, TService>(this IServiceCollection services) where T : Policy, TService where TService : class
        {
            return services.AddSingletons<Policy, TService, T>();
        }

        public static IServiceCollection AddPolicy<T>(this IServiceCollection services, System.Func<System.IServiceProvider, T> implementationFactory) where T : Policy
        {
            return services.AddSingleton<Policy>(implementationFactory);
        }
    }
}

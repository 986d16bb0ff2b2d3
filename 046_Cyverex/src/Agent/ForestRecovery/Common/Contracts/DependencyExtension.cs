/*
 * Adds registration helpers to IServiceCollection. The named overloads append a NamedDescriptor
 * for the service type, then register the implementation as itself with the same lifetime.
 * AddSingletons lets two interfaces share one instance. Every method returns the same collection,
 * so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Cyverex.Agent.ForestRecovery.Common.Contracts.Dependency;


namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    public static class DependencyExtension
    {
        public static IServiceCollection AddTransient<TService, TImplementation>(this IServiceCollection services, string name)
            where TService : class
            where TImplementation : class, TService
        {
            // Add appends rather than replaces, so registering the same name twice leaves two
            // descriptors. The standard provider ignores Name and treats this entry as a plain
            // TService registration.
            services.Add(new NamedDescriptor(name, typeof(TService), typeof(TImplementation), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient));
            // The self-registration makes TImplementation itself resolvable, with the same
            // lifetime as the named entry.
            services.AddTransient<TImplementation>();

            return services;
        }

        public static IServiceCollection AddScoped<TService, TImplementation>(this IServiceCollection services, string name)
            where TService : class
            where TImplementation : class, TService
        {
            services.Add(new NamedDescriptor(name, typeof(TService), typeof(TImplementation), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped));
            services.AddScoped<TImplementation>();

            return services;
        }

        public static IServiceCollection AddSingleton<TService, TImplementation>(this IServiceCollection services, string name)
            where TService : class
            where TImplementation : class, TService
        {
            services.Add(new NamedDescriptor(name, typeof(TService), typeof(TImplementation), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton));
            services.AddSingleton<TImplementation>();

            return services;
        }

        /// <summary>
        /// Registers an implementation type under two different service types but only
        /// creates one instance of it.
        /// </summary>
        /// <typeparam name="TService1">The first service interface type</typeparam>
        /// <typeparam name="TService2">The second service interface type</typeparam>
        /// <typeparam name="TImplementation">The implementation class that implements the two interfaces</typeparam>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddSingletons<TService1, TService2, TImplementation>(this IServiceCollection services)
            where TService1 : class
            where TService2 : class
            where TImplementation : class, TService1, TService2
        {
            // This is the only registration that constructs the object; the two interface
            // registrations below only forward to it.
            services.AddSingleton<TImplementation>();
            // The factories run at resolve time and return the TImplementation singleton.
            // Resolving TService1 and TService2 therefore yields one shared object, not two
            // copies.
            services.AddSingleton<TService1>((sp) => sp.GetRequiredService<TImplementation>());
            services.AddSingleton<TService2>((sp) => sp.GetRequiredService<TImplementation>());

            return services;
        }
    }
}

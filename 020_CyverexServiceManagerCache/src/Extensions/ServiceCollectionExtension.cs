/*
 * Registers the cache stack with dependency injection. It binds CacheSettings to the
 * "CacheSettings" configuration section, adds the framework memory cache, registers CacheService
 * as the single ICacheService instance, and adds ManagementSystemCachePolicy through AddPolicy.
 */
namespace Cyverex.ServiceManager.Cache.Extensions
{
    using Cyverex.ServiceManager.Cache.Contracts;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Microsoft.Extensions.Caching.Memory;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// Defines the <see cref="ServiceCollectionExtension" />.
    /// </summary>
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// The AddCacheServices.
        /// </summary>
        /// <param name="services">The services<see cref="IServiceCollection"/>.</param>
        /// <param name="configuration">The configuration<see cref="IConfiguration"/>.</param>
        /// <returns>The <see cref="IServiceCollection"/>.</returns>
        public static IServiceCollection AddCacheServices(this IServiceCollection services, IConfiguration configuration)
        {
            // Supplies IOptions<CacheSettings>, the form that one of the CacheService constructors
            // accepts for its default absolute expiration.
            services.Configure<CacheSettings>(configuration.GetSection("CacheSettings"));
            // The empty delegate leaves the memory cache options at their defaults and registers
            // the IMemoryCache that CacheService receives.
            services.AddMemoryCache(opt => { });
            return services
                .AddSingleton<ICacheService, CacheService>()
                .AddPolicy<ManagementSystemCachePolicy>();
        }
    }
}

/*
 * Wires every registered IManagementSystemCache to the IManagementSystems change events, so caches
 * hear when a management system is updated or deleted. Call it once at startup: each call
 * subscribes the handlers again.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;

namespace Cyverex.ServiceManager.Configuration.Extensions
{
    /// <summary>
    /// Management systems application builder extensions
    /// </summary>
    public static class ApplicationBuilderExtension
    {
        /// <summary>
        /// Add configuration logic
        /// </summary>
        /// <param name="appBuilder">Application builder</param>
        /// <returns>Application builder</returns>
        public static IApplicationBuilder UseManagementSystemsServices(this IApplicationBuilder appBuilder)
        {
            // IManagementSystems must already be registered in the container, because the handlers
            // below are attached to its events.
            var managementSystems = appBuilder.ApplicationServices.GetService<IManagementSystems>()!;
            var caches = appBuilder.ApplicationServices.GetServices<IManagementSystemCache>();

            // Every cache gets both handlers, in registration order. With no caches registered the
            // loop does nothing and the builder is returned unchanged.
            foreach (var cache in caches)
            {
                managementSystems.DeleteManagementSystem += cache.OnDelete;
                managementSystems.UpdateManagementSystem += cache.OnUpdate;
            }

            return appBuilder;
        }
    }
}

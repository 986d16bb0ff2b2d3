/*
 * Registers the form annotation factory and the content, navigation, action and form annotation
 * services as scoped dependencies, so each DI scope gets its own instances.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Actions;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Content;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Annotations.Navigation;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.DependencyInjection
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Returns the same collection so registration calls can be chained.
        /// </summary>
        public static IServiceCollection AddAnnotationServices(this IServiceCollection services)
        {
            services.AddScoped<IFormAnnotationsFactory, FormAnnotationsFactory>();
            services.AddScoped<IContentAnnotationsService, ContentAnnotationsService>();
            services.AddScoped<INavigationAnnotationsService, NavigationAnnotationsService>();
            services.AddScoped<IActionAnnotationsService, ActionAnnotationsService>();

            services.AddScoped<AdminFormAnnotationsService>();
            // Resolving the interface through the concrete registration makes both lookups return
            // one shared instance per scope instead of two separate ones.
            services.AddScoped<IFormAnnotationsService, AdminFormAnnotationsService>(s => s.GetService<AdminFormAnnotationsService>());

            return services;
        }
    }
}

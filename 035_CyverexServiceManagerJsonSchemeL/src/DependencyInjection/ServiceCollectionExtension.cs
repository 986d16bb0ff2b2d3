/*
 * Registers the JSON scheme logic services in the dependency injection container and returns the
 * same collection so calls can be chained. App info and the JSON serializer are singletons. The
 * dashboard, request context, navigation, content, form, action, profile and promote button
 * services are scoped, so services resolved in one scope share a single ISchemeRequestContext.
 * Transformer registrations are added last through AddTransformers.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.JsonScheme.Transformers.DependencyInjection;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Logic.Forms;
using Cyverex.ServiceManager.JsonScheme.Logic.Navigation;
using Cyverex.ServiceManager.JsonScheme.Logic.Serialization;
using Cyverex.ServiceManager.JsonScheme.Logic.Content;
using Cyverex.ServiceManager.JsonScheme.Logic.Content.Actions;
using Cyverex.ServiceManager.JsonScheme.Logic.Profile;
using Cyverex.ServiceManager.JsonScheme.Logic.License;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.JsonScheme.Logic.Dashboard;

namespace Cyverex.ServiceManager.JsonScheme.Logic.DependencyInjection;
public static class ServiceCollectionExtension
{
    public static IServiceCollection AddJsonSchemeLogic(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IWebApplicationInfo, AppInfo>()
                .AddSingleton<IJsonSerializer, JsonSerializer>()
                .AddScoped<IDashboardService, DashboardService>()
                .AddScoped<ISchemeRequestContext, SchemeRequestContext>()
                .AddScoped<INavigationTreeService, NavigationTreeService>()
                .AddScoped<IContentSchemeService, ContentSchemeService>()
                .AddScoped<IFormSchemeService, FormSchemeService>()
                .AddScoped<IActionService, ActionService>()
                .AddScoped<IUserProfileService, UserProfileService>()
                .AddScoped<IPromoteButtonService, PromoteButtonService>()
                .AddTransformers();

        // The configuration argument is not read; the same collection instance comes back for
        // further registration calls.
        return services;
    }
}

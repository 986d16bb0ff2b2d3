using Cyverex.ServiceManager.JsonScheme.Annotations.DependencyInjection;
using Cyverex.ServiceManager.JsonScheme.Api.Controllers;
using Cyverex.ServiceManager.JsonScheme.Logic.DependencyInjection;
using Cyverex.ServiceManager.JsonScheme.Themes.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.JsonScheme.Api.DependencyInjection;

/// <summary>
/// Extension methods for <see cref="IServiceCollection"/> & <see cref="IMvcBuilder"/> which needed by json scheme backbone
/// </summary>
public static class ServiceCollectionExtension
{
	/// <summary>
	/// Adds json scheme logic and themes into the dependency injection where all dependencies for the backbone lies behind it
	/// </summary>
	/// <param name="services"></param>
	/// <param name="configuration"></param>
	/// <returns></returns>
	public static IServiceCollection AddJsonScheme(this IServiceCollection services, IConfiguration configuration)
	{
		// Registers annotation, logic and theme services together. The controllers below resolve
		// their constructor dependencies from these registrations.
		services
			.AddAnnotationServices()
			.AddJsonSchemeLogic(configuration)
			.AddThemes();

		return services;
	}

	/// <summary>
	/// Adds json scheme api into the dependency injection where api routes will be searched
	/// </summary>
	/// <param name="builder"></param>
	/// <returns></returns>
	public static IMvcBuilder AddJsonSchemeApi(this IMvcBuilder builder)
	{
		// Adds the assembly holding the controllers as an application part. Without it, MVC does
		// not discover any scheme route in this assembly.
		builder.AddApplicationPart(typeof(RootSchemeController).Assembly);
		return builder;
	}
}

using Microsoft.AspNetCore.Builder;

namespace Cyverex.ServiceManager.JsonScheme.Api.DependencyInjection;

/// <summary>
/// Extension methods for <see cref="IApplicationBuilder"/> which needed by json scheme backbone
/// </summary>
public static class AppBuilderExtention
{
	/// <summary>
	/// Adds json scheme backbone specific middleware which should be setup before using OWIN middlewires
	/// </summary>
	/// <param name="builder"></param>
	/// <returns></returns>
	public static IApplicationBuilder UseJsonScheme(this IApplicationBuilder builder)
	{
		return builder.Use(async (context, next) =>
		{
			// Runs for every request, so it must be registered before any middleware that reads
			// the header. Any path under "/admin" is marked as the admin client.
			if (context.Request.Path.StartsWithSegments("/admin"))
			{
				context.Request.Headers["csmclient"] = "admin";
			}

			await next.Invoke();
		});
	}
}

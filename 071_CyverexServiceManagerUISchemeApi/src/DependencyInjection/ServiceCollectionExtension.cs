/*
 * Registers this API's services by delegating entirely to the UIScheme layer's AddUIScheme,
 * returning its collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.UIScheme.Api.DependencyInjection
{
	public static class ServiceCollectionExtension
	{
		public static IServiceCollection AddUiSchemeApi(this IServiceCollection services)
		{
			return UIScheme.DependencyInjection.ServiceCollectionExtension.AddUIScheme(services);
		}
	}
}

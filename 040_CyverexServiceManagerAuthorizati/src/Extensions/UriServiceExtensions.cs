/*
 * Reads values from the registered IUriService by building a temporary service provider from the
 * collection, resolving the service and disposing the provider when the method returns, so every
 * call builds its own container.
 */
using Cyverex.ServiceManager.Authorization.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Authorization.Extensions
{
    internal static class UriServiceExtensions
    {
        internal static string? GetAuthority(this IServiceCollection services)
        {
            using var container = services.BuildServiceProvider();
            return container.GetRequiredService<IUriService>()?.Authority;
        }

        internal static IEnumerable<string>? GetClientRedirectUris(this IServiceCollection services)
        {
            using var container = services.BuildServiceProvider();
            return container.GetRequiredService<IUriService>()?.GetClientRedirectUris();
        }
    }
}

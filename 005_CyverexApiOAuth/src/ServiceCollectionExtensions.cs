using Cyverex.Api.OAuth;
using Cyverex.Api.OAuth.Contracts;
using Cyverex.Api.OAuth.Tokens;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Api.OAuth
{
    /// <summary>
    /// Extension methods for <see cref="IServiceCollection"/>.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds OAuth services to the <see cref="IServiceCollection" />.
        /// </summary>
        /// <param name="serviceCollection">The service collection.</param>
        public static void AddOAuthServices(this IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<IAccessTokenFormatFactory, AccessTokenFormatFactory>();
        }
    }
}

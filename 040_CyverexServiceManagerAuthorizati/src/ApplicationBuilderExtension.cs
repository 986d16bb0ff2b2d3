/*
 * Wires authorization into the request pipeline in a fixed order: URL rewriting runs first, then
 * the app-proxy middleware, then IdentityServer, so the later steps see the rewritten paths.
 */
using Cyverex.ServiceManager.Authorization.Identity;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Rewrite;

namespace Cyverex.ServiceManager.Authorization
{
    /// <summary>
    /// Application builder extensions for authorization.
    /// </summary>
    public static class ApplicationBuilderExtension
    {
        /// <summary>
        /// Configure authorization handlers.
        /// </summary>
        /// <param name="builder">The defined application structure.</param>
        /// <returns>The application.</returns>
        public static IApplicationBuilder UseAuthorizationServices(this IApplicationBuilder builder)
        {
            // Both rules send versioned discovery requests to the standard discovery path. Their
            // patterns are regular expressions, and passing false means later rules are still
            // evaluated after a match.
            var options = new RewriteOptions()
                .AddRewrite("v2.0/.well-known/openid-configuration", ".well-known/openid-configuration", false)
                .AddRewrite("/oauth2/v2.0/.well-known/openid-configuration", ".well-known/openid-configuration", false);

            builder
               .UseRewriter(options);

            builder
                .UseMiddleware<AppProxyUrlMiddleware>();

            return builder
                .UseIdentityServer();
        }
    }
}

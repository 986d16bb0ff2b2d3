/*
 * Redirects a request for the site root to "admin". The rewrite rule sees the path without its
 * leading slash, so "^$" matches only the root.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Rewrite;

namespace Cyverex.ServiceManager.Extensions
{
    public static class RedirectExtensions
    {
        public static IApplicationBuilder AddRedirections(this IApplicationBuilder builder)
        {
            var options = new RewriteOptions();
            options.AddRedirect("^$", "admin");

            return builder.UseRewriter(options);
        }
    }
}

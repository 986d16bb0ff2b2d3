/*
 * Configures the host pipeline: integrated Windows authentication on the listener, then
 * ErrorHandler registered ahead of the authentication middleware.
 */
using Cyverex.Api.Core.Contracts.Handlers;
using Cyverex.Api.WinAuth.Middleware;
using Owin;
using System.Net;

namespace Cyverex.Api.WinAuth
{
    internal sealed class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // Fails unless the host is HttpListener-based.
            var listener = (HttpListener)app.Properties[typeof(HttpListener).FullName];
            listener.AuthenticationSchemes = AuthenticationSchemes.IntegratedWindowsAuthentication;
            app.Use(typeof(ErrorHandler));
            app.Use(typeof(WindowsIntegratedAuthenticationServerMiddleware));
        }
    }
}

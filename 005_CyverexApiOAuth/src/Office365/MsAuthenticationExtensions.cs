/*
 * Adds O365AuthenticationMiddleware to the OWIN pipeline after checking that both the builder and
 * the options are non-null.
 */
using Cyverex.Graph.Common;

using Microsoft.Owin.Security.MicrosoftAccount;

using Owin;

namespace Cyverex.Api.OAuth.Office365
{
	internal static class MsAuthenticationExtensions
	{
		internal static IAppBuilder UseMsAccountAuthentication(this IAppBuilder app, MicrosoftAccountAuthenticationOptions options)
		{
			ExceptionHelper.CheckArgumentNotNull(app, nameof(app));
			ExceptionHelper.CheckArgumentNotNull(options, nameof(options));

			// OWIN passes the next middleware first, then app and options, matching the middleware
			// constructor's parameter order.
			app.Use(typeof(O365AuthenticationMiddleware), app, options);
			return app;
		}
	}
}

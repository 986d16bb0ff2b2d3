/*
 * On the logout path only, signs out the External and Microsoft authentication types and ends the
 * request with no body; every other path goes to the next middleware.
 */
using System.Threading.Tasks;

using Microsoft.Owin;

namespace Cyverex.Api.OAuth.Handlers
{
	internal sealed class LogoutHandler : OwinMiddleware
	{
		public LogoutHandler(OwinMiddleware next)
			: base(next)
		{
		}

		public override Task Invoke(IOwinContext context)
		{
			if (!string.Equals(context?.Request?.Path.Value, Server.Configuration.LogoutPath, System.StringComparison.OrdinalIgnoreCase))
				return Next?.Invoke(context);

			context.Authentication?.SignOut(
				OAuthConstants.AuthenticationTypes.ExternalAuthTypeName,
				OAuthConstants.AuthenticationTypes.Office365);

			return Task.FromResult(0);
		}
	}
}

/*
 * Answers any request whose path ends with the v2.0 openid-configuration suffix by writing
 * Server.OpenIdConfiguration as JSON; other requests pass to the next middleware.
 */
using System.Threading.Tasks;

using Microsoft.Owin;

namespace Cyverex.Api.OAuth.Handlers
{
	internal sealed class MsalOpenIdHandler : OwinMiddleware
	{
		public MsalOpenIdHandler(OwinMiddleware next)
			: base(next)
		{
		}

		public override Task Invoke(IOwinContext context)
		{
			if (context?.Request?.Path.Value?.EndsWith(Path) != true)
				return Next?.Invoke(context);

			context.Response.ContentType = "application/json";
			context.Response.Write(Server.OpenIdConfiguration?.ToString());

			return Task.FromResult(0);
		}

		private static readonly string Path = "/v2.0/.well-known/openid-configuration";
	}
}

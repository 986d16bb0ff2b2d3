/*
 * Customises the Microsoft account provider. The authorize redirect gets prompt=select_account
 * appended, and the authenticated and return-endpoint callbacks are overridden with empty bodies.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

using Cyverex.Api.OAuth.Properties;

using Microsoft.Owin.Security.MicrosoftAccount;
using Microsoft.Owin.Security.Provider;

namespace Cyverex.Api.OAuth.Office365
{
	internal sealed class O365AuthenticationProvider : MicrosoftAccountAuthenticationProvider
	{
		private const string BuiltinQueryString = "prompt=select_account";

		public override void ApplyRedirect(MicrosoftAccountApplyRedirectContext context)
		{
			var builder = new UriBuilder(context.RedirectUri);
			// Query starts with '?', which Substring(1) strips before appending; for example,
			// ?client_id=x&state=y becomes client_id=x&state=y&prompt=select_account.
			var query = builder.Query == null ? BuiltinQueryString : builder.Query.Substring(1) + "&" + BuiltinQueryString;
			builder.Query = query;

			MicrosoftAccountApplyRedirectContext newContext = new MicrosoftAccountApplyRedirectContext(context.OwinContext,
				context.Options,
				context.Properties,
				builder.Uri.ToString());

			base.ApplyRedirect(newContext);
		}

		public override async Task Authenticated(MicrosoftAccountAuthenticatedContext context)
		{
		}

		public override async Task ReturnEndpoint(MicrosoftAccountReturnEndpointContext context)
		{
		}
	}
}

/*
 * Handles OAuth authorize-path requests as OWIN middleware, checking the query before the path. A
 * response already at 302 ends here. An `error` value gets a JSON 400 reply. A `code` value gets a
 * 302 with a formatted body that carries the token path and the HTML-encoded request values. Other
 * requests reach sign-in logic only on the configured authorize path. There an authenticated user
 * is re-signed as a "Bearer" identity, or the external identity is checked and, if absent, a
 * provider chosen from `auth_provider` is challenged.
 */
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Cyverex.Api.OAuth.Properties;
using Microsoft.Owin;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security;
using Newtonsoft.Json;

namespace Cyverex.Api.OAuth.Handlers
{
	internal sealed class AuthorizeHandler: OwinMiddleware
	{
		private const string DefaultAuthenticationType = "Windows";

		public AuthorizeHandler(OwinMiddleware next)
			: base(next)
		{

		}

		public override Task Invoke(IOwinContext context)
		{
			// A 302 already set on the response ends the pipeline here, and nothing is written.
			if (context?.Response?.StatusCode == 302)
				return Task.FromResult(0);
			var errorState = context.Request.Query["error"];
			if (errorState != null)
			{
				context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
				context.Response.ContentType = "application/json";
				// `EscapeHtml` escapes HTML-sensitive characters in the echoed `error` text inside
				// the JSON string.
				context.Response.WriteAsync(JsonConvert.SerializeObject(new { error = "unauthorized_client", error_description = errorState }, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }));
				return Task.FromResult(0);
			}
			var code = context.Request.Query["code"];
			if (!string.IsNullOrWhiteSpace(code))
			{
				context.Response.StatusCode = (int)HttpStatusCode.Redirect;
				// Every query value is HTML-encoded before it goes into the format string, and the
				// grant type is fixed as "authorization_code".
				context.Response.WriteAsync(
					string.Format(Strings.CodeResponseFormPost,
						Server.Configuration.TokenPath,
						WebUtility.HtmlEncode(context.Request.Query["state"]),
						"authorization_code",
						WebUtility.HtmlEncode(code),
						WebUtility.HtmlEncode(context.Request.Query["redirect_uri"])));
				return Task.FromResult(0);
			}

			// Only the configured authorize path, compared case-insensitively, is handled below,
			// and any other path continues down the pipeline.
			if (!string.Equals(context?.Request?.Path.Value, Server.Configuration.AuthorizePath, System.StringComparison.OrdinalIgnoreCase))
				return Next?.Invoke(context);

			var authentication = context?.Authentication;
			var principal = authentication?.User;
			if (principal != null && principal.Identity?.IsAuthenticated == true)
			{
				var claimsIdentity = (ClaimsIdentity)principal.Identity;
				// Copies the claims into a new identity typed "Bearer" that keeps the name and
				// role claim types, then swaps the external sign-in for it.
				claimsIdentity = new ClaimsIdentity(claimsIdentity.Claims, "Bearer", claimsIdentity.NameClaimType, claimsIdentity.RoleClaimType);
				authentication.SignOut(OAuthConstants.AuthenticationTypes.ExternalAuthTypeName);
				authentication.SignIn(claimsIdentity);
			}
			else
			{
				// Reads whatever identity is signed in under the external authentication type; a
				// null result or identity means none yet.
				var result = authentication.AuthenticateAsync(OAuthConstants.AuthenticationTypes.ExternalAuthTypeName).Result;
				var identity = result?.Identity;
				if (identity == null)
				{
					authentication.Challenge(new AuthenticationProperties(),
						GetChallange(context.Request.Query["auth_provider"]));

					// The 401 status matters because the Office 365 handler's challenge step
					// redirects only when the status is 401.
					context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
				}
				else
				{
					// An external identity exists but the request user is not authenticated, so
					// only the external sign-in is cleared.
					authentication.SignOut(OAuthConstants.AuthenticationTypes.ExternalAuthTypeName);
				}
			}
			return Task.FromResult(0);
		}

		/// <summary>
		/// Matches `authProvider` case-insensitively against the known provider names, and a null
		/// or unrecognised value falls back to "Windows".
		/// </summary>
		private static string GetChallange(string authProvider)
		{
			if (string.Equals(OAuthConstants.AuthProviderTypes.Windows, authProvider, System.StringComparison.OrdinalIgnoreCase))
				return DefaultAuthenticationType;
			if (string.Equals(OAuthConstants.AuthProviderTypes.ActiveDirectory, authProvider, System.StringComparison.OrdinalIgnoreCase))
				return OAuthConstants.AuthenticationTypes.ActiveDirectory;
			if (string.Equals(OAuthConstants.AuthProviderTypes.Office365, authProvider, System.StringComparison.OrdinalIgnoreCase))
				return OAuthConstants.AuthenticationTypes.Office365;
			return DefaultAuthenticationType;
		}
	}
}

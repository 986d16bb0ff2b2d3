/*
 * Runs an OWIN authorization-code sign-in against Office 365 endpoints taken from
 * Microsoft-account options. A 401 with a matching challenge becomes a redirect to the
 * authorization endpoint, and protected state carrying a correlation id goes with it. On the
 * callback path, `InvokeAsync` runs `InvokeReturnPathAsync`, which reaches `AuthenticateCoreAsync`
 * through `AuthenticateAsync`. That step unprotects the state, checks the correlation id and
 * exchanges the code for an identity. The identity is then signed in and the user is redirected
 * back. `GetScope` and the redirect-URI construction are shared by both legs, so the token request
 * repeats what the authorization request sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;

using Cyverex.Graph.Client.Http;

using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.MicrosoftAccount;
using Microsoft.Owin.Security.Provider;

using Owin;

namespace Cyverex.Api.OAuth.Office365
{
	internal sealed class O365AuthenticationHandler
		: AuthenticationHandler<MicrosoftAccountAuthenticationOptions>
	{
		/// <summary>
		/// Wrapped and handed to the identity provider, which uses it for the token and
		/// user-information calls.
		/// </summary>
		private readonly HttpClient _httpClient;
		private readonly ILogger _logger;

		public O365AuthenticationHandler(
			HttpClient httpClient,
			ILogger logger)
		{
			_httpClient = httpClient;
			_logger = logger;
		}

		/// <summary>
		/// Returns true, meaning the request is fully handled, only when `CallbackPath` is set,
		/// equals the request path exactly and the return path completed the request; otherwise
		/// later middleware runs.
		/// </summary>
		public override async Task<bool> InvokeAsync()
		{
			return Options.CallbackPath.HasValue
				&& Options.CallbackPath == Request.Path
				&& await InvokeReturnPathAsync();
		}

		protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
		{
			AuthenticationProperties authProperties = null;

			try
			{
				string code = Request.Query.GetValues("code")?.FirstOrDefault();
				string state = Request.Query.GetValues("state")?.FirstOrDefault();

				// Missing or unreadable state yields null here, and `InvokeReturnPathAsync` turns
				// that null into a 500 response.
				authProperties = Options.StateDataFormat.Unprotect(state);
				if (authProperties == null)
				{
					return null;
				}

				if (!ValidateCorrelationId(authProperties, _logger))
				{
					// A failed correlation check returns the properties with no identity, so the
					// return path still redirects, with `error=access_denied` added.
					return new AuthenticationTicket(null, authProperties);
				}

				// The redirect URI and scope must match those sent in the authorization request,
				// which is why both come from the same helpers used by the challenge.
				var identityProvider = new O365AuthorizationCodeIdentityProvider(Options.ClientId, new Uri(Options.TokenEndpoint), new Uri(Options.UserInformationEndpoint), GenerateRedirectUri(), code, GetScope(), HttpClientBuilderFactory.GetWrapper(_httpClient));
				return new AuthenticationTicket(await identityProvider.AcquireIdentityAsync(), authProperties);
			}
			catch (Exception ex)
			{
				_logger.WriteError("Authentication failed", ex);
			}

			// After an exception, `authProperties` may still be null or may already be set; either
			// way the ticket has no identity.
			return new AuthenticationTicket(null, authProperties);
		}

		protected override Task ApplyResponseChallengeAsync()
		{
			// only respond to 401
			if (Response.StatusCode != 401)
			{
				return Task.FromResult(0);
			}

			// Non-null only when a challenge names this handler's authentication type, or applies
			// to it through its authentication mode.
			var challenge = Helper.LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode);

			// if OAuth is a valid challenge then redirect
			if (challenge != null)
			{
				string baseUri =
				Request.Scheme + Uri.SchemeDelimiter +
				Request.Host +
				Request.PathBase;

				string currentUri =
					baseUri +
					Request.Path +
					Request.QueryString;

				string redirectUri =
					baseUri +
					Options.CallbackPath;

				AuthenticationProperties properties = challenge.Properties;
				if (string.IsNullOrEmpty(properties.RedirectUri))
				{
					// Without an explicit `RedirectUri`, the user returns to the page that raised
					// the challenge, including its query string.
					properties.RedirectUri = currentUri;
				}

				// OAuth2 10.12 CSRF
				GenerateCorrelationId(properties);

				string scope = string.Join(" ", GetScope());
				string state = Options.StateDataFormat.Protect(properties);
				string authorizationEndpoint =
					Options.AuthorizationEndpoint +
					"?client_id=" + Uri.EscapeDataString(Options.ClientId) +
					"&scope=" + Uri.EscapeDataString(scope) +
					"&response_type=code" +
					"&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
					"&state=" + Uri.EscapeDataString(state);

				MicrosoftAccountApplyRedirectContext redirectContext =
					new MicrosoftAccountApplyRedirectContext(Context, Options, properties, authorizationEndpoint);
				// The provider performs the actual redirect to the authorization endpoint.
				Options.Provider.ApplyRedirect(redirectContext);
			}

			return Task.FromResult(0);
		}

		public async Task<bool> InvokeReturnPathAsync()
		{
			AuthenticationTicket model = await AuthenticateAsync();
			if (model == null)
			{
				_logger.WriteWarning("Invalid return state, unable to redirect.");
				Response.StatusCode = 500;
				return true;
			}

			var context = new MicrosoftAccountReturnEndpointContext(Context, model)
			{
				SignInAsAuthenticationType = Options.SignInAsAuthenticationType,
				RedirectUri = model.Properties.RedirectUri,
			};
			// The return URL moves onto the context, so the properties later passed to `SignIn` no
			// longer carry it.
			model.Properties.RedirectUri = null;

			await Options.Provider.ReturnEndpoint(context);

			if (context.SignInAsAuthenticationType != null
				&& context.Identity != null)
			{
				ClaimsIdentity grantIdentity = context.Identity;
				// When the types differ under an ordinal comparison, the identity is rebuilt under
				// the sign-in type with the same claims and claim types.
				if (!string.Equals(grantIdentity.AuthenticationType, context.SignInAsAuthenticationType, StringComparison.Ordinal))
				{
					grantIdentity = new ClaimsIdentity(grantIdentity.Claims, context.SignInAsAuthenticationType, grantIdentity.NameClaimType, grantIdentity.RoleClaimType);
				}
				Context.Authentication.SignIn(context.Properties, grantIdentity);
			}

			if (!context.IsRequestCompleted && context.RedirectUri != null)
			{
				if (context.Identity == null)
				{
					// add a redirect hint that sign-in failed in some way
					context.RedirectUri = WebUtilities.AddQueryString(context.RedirectUri, "error", "access_denied");
				}
				Response.Redirect(context.RedirectUri);
				context.RequestCompleted();
			}

			// False lets the rest of the pipeline process the callback request.
			return context.IsRequestCompleted;
		}

		private string GenerateRedirectUri()
		{
			// Built the same way as `redirectUri` in `ApplyResponseChallengeAsync`, so the code
			// exchange sends an identical value.
			return Request.Scheme + "://" + Request.Host + RequestPathBase + Options.CallbackPath;
		}

		private IEnumerable<string> GetScope()
		{
			var result = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// The two defaults apply only when `Options.Scope` is null; an empty collection ends
			// with only group.read.all.
			foreach (string s in Options.Scope ??
			new[]
			{
				"https://graph.microsoft.com/user.read",
				"https://graph.microsoft.com/group.read.all",
			})
			{
				if (!result.Contains(s))
				{
					result.Add(s);
				}
			}

			// For example, {"User.Read", ".default"} becomes {"User.Read", "group.read.all"},
			// because ".default" is always dropped and group.read.all is always present.
			result.Remove("https://graph.microsoft.com/.default");

			if (!result.Contains("https://graph.microsoft.com/group.read.all"))
			{
				result.Add("https://graph.microsoft.com/group.read.all");
			}

			return result;
		}
	}
}

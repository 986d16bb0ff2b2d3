using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Owin;

namespace Cyverex.Api.OAuth.WindowsIntegrated
{
	internal static class WindowsIntegratedAuthenticationExtensions
	{
		public static IAppBuilder UseWindowsIntegratedAuthentication(this IAppBuilder app, WindowsIntegratedAuthenticationOptions options)
		{
			if (string.IsNullOrEmpty(options.SignInAsAuthenticationType))
			{
				options.SignInAsAuthenticationType = app.GetDefaultSignInAsAuthenticationType();
			}
			return app.Use(typeof(WindowsIntegratedAuthenticationMiddleware), options);
		}
	}

	internal sealed class WindowsIntegratedAuthenticationMiddleware : AuthenticationMiddleware<WindowsIntegratedAuthenticationOptions>
	{
		public WindowsIntegratedAuthenticationMiddleware(OwinMiddleware next, WindowsIntegratedAuthenticationOptions options)
			: base(next, options)
		{
		}

		protected override AuthenticationHandler<WindowsIntegratedAuthenticationOptions> CreateHandler()
		{
			return new WindowsIntegratedAuthenticationHandler();
		}
	}

	/// <summary>
	/// A challenge sends the browser to the Windows authentication server with the request's parameters and
	/// redirect_uri set to this path; the server sends it back with them and a protected principal in code, which is
	/// signed in as the external identity before the request is repeated without the code.
	/// </summary>
	internal sealed class WindowsIntegratedAuthenticationHandler : AuthenticationHandler<WindowsIntegratedAuthenticationOptions>
	{
		protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
		{
			var principal = Options.CodeDataFormat.Unprotect(Request.Query["code"]);
			var identity = principal?.ToPrincipal()?.Identity as ClaimsIdentity;
			if (identity == null)
			{
				return Task.FromResult<AuthenticationTicket>(null);
			}
			identity = new ClaimsIdentity(identity.Claims, Options.SignInAsAuthenticationType, identity.NameClaimType, identity.RoleClaimType);
			return Task.FromResult(new AuthenticationTicket(identity, new AuthenticationProperties()));
		}

		public override async Task<bool> InvokeAsync()
		{
			if (!IsWindowsProvider(Request.Query["auth_provider"]) || string.IsNullOrWhiteSpace(Request.Query["code"]))
			{
				return false;
			}
			var ticket = await AuthenticateAsync().ConfigureAwait(false);
			if (ticket?.Identity == null)
			{
				return false;
			}
			Context.Authentication.SignIn(ticket.Properties, ticket.Identity);
			Response.Redirect(AddQueryExcept(CurrentPath(), "code"));
			return true;
		}

		protected override Task ApplyResponseChallengeAsync()
		{
			if (Response.StatusCode != 401 || Helper.LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode) == null)
			{
				return Task.FromResult(0);
			}
			var url = WebUtilities.AddQueryString(Options.AuthenticationEndpoint, "redirect_uri", CurrentPath());
			url = AddQueryExcept(url, "auth_provider");
			url = WebUtilities.AddQueryString(url, "auth_provider", OAuthConstants.AuthProviderTypes.Windows);
			Response.Redirect(url);
			return Task.FromResult(0);
		}

		private string CurrentPath()
		{
			return Request.Scheme + Uri.SchemeDelimiter + Request.Host + Request.PathBase + Request.Path;
		}

		/// <summary>url with every parameter of the request's query but skippedKey appended.</summary>
		private string AddQueryExcept(string url, string skippedKey)
		{
			foreach (var pair in Request.Query.Where(p => !string.Equals(p.Key, skippedKey, StringComparison.OrdinalIgnoreCase)))
			{
				foreach (var value in pair.Value)
				{
					url = WebUtilities.AddQueryString(url, pair.Key, value);
				}
			}
			return url;
		}

		private static bool IsWindowsProvider(string authProvider)
		{
			return string.Equals(OAuthConstants.AuthProviderTypes.Windows, authProvider, StringComparison.OrdinalIgnoreCase);
		}
	}
}

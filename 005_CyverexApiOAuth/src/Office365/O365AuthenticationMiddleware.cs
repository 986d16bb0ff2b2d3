/*
 * Sets up the Office 365 sign-in for the pipeline. The constructor checks and fills in the options
 * and builds one HttpClient and one logger. CreateHandler gives each request a new
 * O365AuthenticationHandler that shares them.
 */
using System.Net.Http;

using Cyverex.Graph.Common;

using Microsoft.Owin;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.MicrosoftAccount;

using Owin;

namespace Cyverex.Api.OAuth.Office365
{
	internal sealed partial class O365AuthenticationMiddleware
		: AuthenticationMiddleware<MicrosoftAccountAuthenticationOptions>
	{
		private readonly HttpClient _httpClient;
		private readonly ILogger _logger;
		public O365AuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, MicrosoftAccountAuthenticationOptions options)
			: base(next, options)
		{
			ExceptionHelper.CheckArgumentIsFalse(string.IsNullOrWhiteSpace(Options.ClientId), "ClientId");
			ExceptionHelper.CheckArgumentIsFalse(Options.Provider == null, "Provider");

			if (Options.StateDataFormat == null)
			{
				// State is protected under these three purpose strings; changing any of them makes
				// state issued earlier fail to unprotect, so callbacks already in flight get a
				// 500.
				IDataProtector dataProtector = app.CreateDataProtector(typeof(O365AuthenticationMiddleware).FullName, Options.AuthenticationType, "v1");
				Options.StateDataFormat = new PropertiesDataFormat(dataProtector);
			}

			if (string.IsNullOrWhiteSpace(Options.SignInAsAuthenticationType))
			{
				Options.SignInAsAuthenticationType = app.GetDefaultSignInAsAuthenticationType();
			}

			// Checked after the default is applied, so it fails only when the app has no default
			// sign-in type either.
			ExceptionHelper.CheckArgumentIsFalse(options.SignInAsAuthenticationType == null, "SignInAsAuthenticationType");

			_httpClient = new HttpClient(GetHttpMessageHandler());
			_httpClient.Timeout = Options.BackchannelTimeout;
			// Caps a buffered response at 5,242,880 bytes.
			_httpClient.MaxResponseContentBufferSize = 1024 * 1024 * 5; // 5 MB

			_logger = app.CreateLogger<O365AuthenticationMiddleware>();
		}

		protected override AuthenticationHandler<MicrosoftAccountAuthenticationOptions> CreateHandler()
		{
			return new O365AuthenticationHandler(_httpClient, _logger);
		}
	}
}

/*
 * Builds the OWIN pipeline for Server. External sign-ins are stored in a short-lived External
 * cookie, and Microsoft account login is added only when Office 365 auth is enabled and a
 * Microsoft account client is registered. Windows integrated authentication is always added, in
 * passive mode. The OAuth authorization server then uses AuthorizationServerProvider with
 * protected tickets for access and refresh tokens, followed by AuthorizeHandler.
 */
using System;
using Cyverex.Api.Core.Contracts.Handlers;
using Cyverex.Api.OAuth.Handlers;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;
using Owin;
using Cyverex.Api.OAuth.Tokens;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.MicrosoftAccount;
using System.Security.Cryptography.X509Certificates;
using Cyverex.Api.OAuth.WindowsIntegrated;
using Cyverex.Api.OAuth.Office365;
using Microsoft.Owin.Extensions;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Security.Xml;

namespace Cyverex.Api.OAuth
{
    internal sealed class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            DataProtectors.UseProtectedDataWhereNoDpapi(app);
            // External matches the AuthenticationType of the cookie middleware below, so external
            // providers sign users into that cookie.
            app.SetDefaultSignInAsAuthenticationType("External");
            app.Use(typeof(ErrorHandler));
            app.Use(typeof(MsalOpenIdHandler));

            // Active mode makes the middleware read the cookie on every request and restore its
            // identity; the cookie lasts five minutes.
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = "External",
                AuthenticationMode = AuthenticationMode.Active,
                CookieName = ".Cyverex.External",
                ExpireTimeSpan = TimeSpan.FromMinutes(5)
            });

            // Both conditions are needed because the options take the cached client's Id and
            // Secret, so registration is skipped when no Microsoft account client is cached.
            if (Server.Configuration.O365AuthEnabled && Server.ClientCache.MicrosoftAccountClient != null)
            {
                var microsoftOptions = new MicrosoftAccountAuthenticationOptions
                {
                    ClientId = Server.ClientCache.MicrosoftAccountClient.Id,
                    ClientSecret = Server.ClientCache.MicrosoftAccountClient.Secret,
                    AuthorizationEndpoint = Server.Configuration.O365AuthorizeEndpoint,
                    TokenEndpoint = Server.Configuration.O365TokenEndpoint,
                    CallbackPath = new Microsoft.Owin.PathString(Server.Configuration.MsCallbackPath),
                    Provider = new O365AuthenticationProvider(),
                    UserInformationEndpoint = Server.Configuration.O365UserInformationEndpoint,
                    BackchannelTimeout = Server.Configuration.O365BackChannelTimeout,
                };


                // Scopes are optional; when MsAuthScopes is null the scope list is left as
                // constructed.
                if (Server.Configuration.MsAuthScopes != null)
                {
                    foreach (string scope in Server.Configuration.MsAuthScopes)
                    {
                        microsoftOptions.Scope.Add(scope);
                    }
                }

                app.UseMsAccountAuthentication(microsoftOptions);
            }

            // Passive mode means this middleware acts only when a challenge names it, not on every
            // request; the codes it issues are serialized as XmlPrincipal and protected with the
            // Windows auth code protector.
            app.UseWindowsIntegratedAuthentication(new WindowsIntegratedAuthenticationOptions
            {
                AuthenticationEndpoint = Server.Configuration.WinAuthEndpoint,
                CodeDataFormat = new XmlDataFormat<XmlPrincipal>(DataProtectors.GetWinAuthCodeProtector()),
                AuthenticationMode = AuthenticationMode.Passive
            });

            // Access tokens last one hour and, like refresh tokens, are tickets serialized by
            // TicketDataFormat, each kind protected by its own data protector.
            var options = new OAuthAuthorizationServerOptions
            {
                AuthorizeEndpointPath = new Microsoft.Owin.PathString(Server.Configuration.AuthorizePath),
                TokenEndpointPath = new Microsoft.Owin.PathString(Server.Configuration.TokenPath),
                ApplicationCanDisplayErrors = true,
                AllowInsecureHttp = Server.Configuration.AllowInsecureHttp,
                Provider = new AuthorizationServerProvider(
                    Server.Configuration,
                    Server.ClientCache,
                    Server.OpenIdConfiguration),
                AuthorizationCodeProvider = new AuthTokenProvider(),
                AccessTokenExpireTimeSpan = TimeSpan.FromHours(1),
                AccessTokenFormat = new TicketDataFormat(DataProtectors.GetAccessTokenProtector()),
                RefreshTokenProvider = new RefreshTokenProvider(),
                RefreshTokenFormat = new TicketDataFormat(DataProtectors.GetRefreshTokenProtector())
            };

            app.UseOAuthAuthorizationServer(options);
            // Runs after the OAuth server and receives only the requests that middleware passes
            // on.
            app.Use(typeof(AuthorizeHandler));
        }
    }
}

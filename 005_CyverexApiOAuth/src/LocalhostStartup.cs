/*
 * Builds the OWIN pipeline for LocalhostServer: data protection setup, error and MSAL OpenID
 * handlers, the OAuth authorization server wired to AuthorizationServerProvider, then
 * AuthorizeHandler. Access tokens are JWTs from JwtTokenFormat using the configured authority,
 * issuer and LocalhostServer.SigningKey, valid for one hour; refresh tokens are protected tickets.
 */
using System;
using Cyverex.Api.Core.Contracts.Handlers;
using Cyverex.Api.OAuth.Handlers;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;
using Owin;
using Cyverex.Api.OAuth.Tokens;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Security.Xml;

namespace Cyverex.Api.OAuth
{
    internal sealed class LocalhostStartup
    {
        public void Configuration(IAppBuilder app)
        {
            DataProtectors.UseProtectedDataWhereNoDpapi(app);
            app.SetDefaultSignInAsAuthenticationType("External");

            // Middleware runs in registration order, so ErrorHandler is added first to sit ahead
            // of every later component.
            app.Use(typeof(ErrorHandler));
            app.Use(typeof(MsalOpenIdHandler));

            var options = new OAuthAuthorizationServerOptions
            {
                AuthorizeEndpointPath = new Microsoft.Owin.PathString(LocalhostServer.Configuration.AuthorizePath),
                TokenEndpointPath = new Microsoft.Owin.PathString(LocalhostServer.Configuration.TokenPath),
                ApplicationCanDisplayErrors = true,
                AllowInsecureHttp = LocalhostServer.Configuration.AllowInsecureHttp,
                Provider = new AuthorizationServerProvider(
                    LocalhostServer.Configuration,
                    LocalhostServer.ClientCache,
                    LocalhostServer.OpenIdConfiguration),
                AuthorizationCodeProvider = new AuthTokenProvider(),
                AccessTokenExpireTimeSpan = TimeSpan.FromHours(1),
                AccessTokenFormat = new JwtTokenFormat(LocalhostServer.Configuration.Authority, LocalhostServer.Configuration.Issuer, LocalhostServer.SigningKey),
                RefreshTokenProvider = new RefreshTokenProvider(),
                RefreshTokenFormat = new TicketDataFormat(DataProtectors.GetRefreshTokenProtector())
            };

            app.UseOAuthAuthorizationServer(options);
            // Added after the OAuth server, so it only sees requests that middleware passes on.
            app.Use(typeof(AuthorizeHandler));
        }
    }
}

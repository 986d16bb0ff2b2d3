using Cyverex.Graph.Client.OAuth.Authorization;
using Cyverex.Graph.Client.OAuth.Providers.Oidc.WebUi;
using Cyverex.Graph.Common;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Providers.Oidc
{
    /// <summary>
    /// Gets a token from an OpenID Connect provider: with the user's password (ROPC against the
    /// token endpoint, renewed with the refresh token), or with an authorization code that the
    /// loopback browser page or the Windows-integrated login returns to MSAL.
    /// </summary>
    internal sealed class OidcTokenProvider : ITokenProvider
    {
        internal OidcTokenProvider(OidcConnectionParameters parameters)
        {
            ExceptionHelper.CheckArgumentNotNull(parameters, nameof(parameters));
            this.Parameters = parameters;
        }

        private OidcConnectionParameters Parameters { get; set; }

        public Task<IAccessToken> AcquireAccessTokenAsync()
        {
            return this.Parameters.Flow == OidcFlow.Password ? this.AcquirePasswordTokenAsync() : this.AcquireCodeTokenAsync();
        }

        private async Task<IAccessToken> AcquirePasswordTokenAsync()
        {
            var grantFlow = new PasswordGrantFlow(new PasswordGrantFlowParameters
            {
                Authority = this.Parameters.TokenEndpoint,
                ClientId = this.Parameters.ClientId,
                Scope = this.Parameters.Scope,
                UserId = this.Parameters.UserId,
                Password = this.Parameters.UserPassword,
                ClientBuilder = this.Parameters.ClientBuilder,
                ApiClient = this.Parameters.ApiClient,
                ApiClientVersion = this.Parameters.ApiClientVersion,
                ApiClientCpu = this.Parameters.ApiClientCpu,
                ApiClientOs = this.Parameters.ApiClientOs,
                RetryCount = this.Parameters.RetryCount,
            });
            var tokenResponse = await grantFlow.PerformTokenRequestAsync().ConfigureAwait(false);

            return new RopcAccessToken(tokenResponse.AccessToken, this.Parameters.UserId)
            {
                RefreshToken = tokenResponse.RefreshToken,
                ExpiresOn = DateTimeOffset.UtcNow.AddSeconds(tokenResponse.ExpiresIn),
                ExpirationThreshold = this.Parameters.ExpirationThreshold,
                Scope = this.Parameters.Scope,
                RefreshAction = this.RefreshAsync
            };
        }

        private async Task RefreshAsync(RopcAccessToken token)
        {
            var parameters = ConnectionParametersHelper.GetRefreshTokenGrantFlowParameters(this.Parameters, token.RefreshToken);
            parameters.Authority = this.Parameters.TokenEndpoint;
            var tokenResponse = await new RefreshTokenGrantFlow(parameters).PerformTokenRequestAsync().ConfigureAwait(false);

            token.RawToken = tokenResponse.AccessToken;
            token.RefreshToken = tokenResponse.RefreshToken ?? token.RefreshToken;
            token.ExpiresOn = DateTimeOffset.UtcNow.AddSeconds(tokenResponse.ExpiresIn);
        }

        private async Task<IAccessToken> AcquireCodeTokenAsync()
        {
            var application = PublicClientApplicationBuilder.Create(this.Parameters.ClientId)
                .WithOidcAuthority(this.Parameters.Authority.ToString())
                .WithRedirectUri("http://localhost:" + Helpers.FindFreePort())
                .Build();

            ICustomWebUi webUi = this.Parameters.Flow == OidcFlow.WindowsIntegrated
                ? new WindowsIntegratedWebUi()
                : new BrowserWebUiWithErrorHandling();
            var request = application.AcquireTokenInteractive(this.Parameters.Scope).WithCustomWebUi(webUi);
            if (!string.IsNullOrEmpty(this.Parameters.AcrValues))
            {
                request = request.WithExtraQueryParameters(OAuthParams.AcrValues + "=" + Uri.EscapeDataString(this.Parameters.AcrValues));
            }

            return await Helpers.AcquireInteractiveAsync(application, request, this.Parameters.Scope, this.Parameters.ExpirationThreshold).ConfigureAwait(false);
        }
    }
}

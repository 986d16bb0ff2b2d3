/*
 * Obtains OAuth access tokens from a grant flow built from the connection parameters and wraps
 * each token in an object that refreshes itself. AcquireAccessTokenAsync makes the first token
 * request and stores a callback to RefreshTokenAsync inside the token. When the token's
 * AuthorizeRequestAsync sees too little lifetime left, it calls that callback, which updates the
 * same token instance in place. Both requests read the provider's parameters, which are set only
 * in the constructor.
 */
using Cyverex.Graph.Client.OAuth.Authorization;
using Cyverex.Graph.Common.Utils;
using Cyverex.Graph.Common;
using System;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Providers
{
    internal sealed class RefreshableTokenProvider : ITokenProvider
    {
        internal RefreshableTokenProvider(ConnectionParameters parameters)
        {
            ExceptionHelper.CheckArgumentNotNull(parameters, nameof(parameters));
            this.Parameters = parameters;
        }

        private ConnectionParameters Parameters { get; set; }

        public async Task<IAccessToken> AcquireAccessTokenAsync()
        {
            var grantFlowParameters = ConnectionParametersHelper.ToGrantFlowParameters(this.Parameters);
            var grantFlow = GrantFlowFactory.CreateFromParameters(grantFlowParameters);
            var tokenResponse = await grantFlow.PerformTokenRequestAsync().ConfigureAwait(false);
            // The time is read after the response arrives, so expiry counts from receipt:
            // ExpiresIn of 3600 gives one hour after that moment.
            var now = DateTimeOffset.UtcNow;

            // Scope is split on spaces with empty entries dropped, so "a  b" yields two entries,
            // and a null scope becomes an empty array; Tenant is not set here.
            return new AccessToken
            {
                TokenValue = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                ExpirationThreshold = this.Parameters.ExpirationThreshold,
                ExpiresOn = now.AddSeconds(tokenResponse.ExpiresIn),
                IdToken = GetIdToken(tokenResponse.IdToken),
                Scope = tokenResponse.Scope?.Split(
                    new[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries) ?? EmptyArray<string>.Instance,
                RefreshTokenAction = (token) =>
                {
                    // The lambda captures this provider, so every later refresh reuses the same
                    // connection parameters.
                    return RefreshTokenAsync(token);
                }
            };
        }

        private async Task RefreshTokenAsync(AccessToken token)
        {
            // Every refresh uses the current refresh token, and the response replaces it. A null
            // refresh token in the response keeps the current one.
            var parameters = ConnectionParametersHelper
                .GetRefreshTokenGrantFlowParameters(this.Parameters, token.RefreshToken);
            var grantFlow = new RefreshTokenGrantFlow(parameters);
            var tokenResponse = await grantFlow.PerformTokenRequestAsync().ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;

            token.TokenValue = tokenResponse.AccessToken;
            token.RefreshToken = tokenResponse.RefreshToken ?? token.RefreshToken;
            // The threshold is read again from the parameters on each refresh rather than kept
            // from the token.
            token.ExpirationThreshold = this.Parameters.ExpirationThreshold;
            // With ExpiresIn of 1800, the new expiry is thirty minutes after this refresh response
            // arrived.
            token.ExpiresOn = now.AddSeconds(tokenResponse.ExpiresIn);
        }

        private static IdToken GetIdToken(string idToken)
        {
            try
            {
                // Any exception from parsing is swallowed and null is returned, so the token is
                // still built without an identity token.
                return IdToken.Parse(idToken);
            }
            catch
            {
                return null;
            }
        }

        private class AccessToken : IAccessToken
        {
            /// <summary>
            /// Gets or sets the access token.
            /// </summary>
            public string TokenValue { get; set; }

            /// <summary>
            /// Gets or sets the tenant.
            /// </summary>
            public string Tenant { get; set; }

            /// <summary>
            /// Gets the user.
            /// </summary>
            public string User
            {
                get
                {
                    // This is null whenever no identity token could be parsed.
                    return this.IdToken?.PreferredUsername;
                }
            }

            /// <summary>
            /// Gets or sets the refresh token.
            /// </summary>
            public string RefreshToken { get; set; }

            /// <summary>
            /// Gets or sets the expiration thershold.
            /// </summary>
            public TimeSpan ExpirationThreshold { get; set; }

            /// <summary>
            /// The expiration time.
            /// </summary>
            public DateTimeOffset ExpiresOn { get; set; }

            /// <summary>
            /// Gets or sets the scope.
            /// </summary>
            public string[] Scope { get; set; }

            /// <summary>
            /// Gets or sets the identifier token.
            /// </summary>
            internal IdToken IdToken { get; set; }

            /// <summary>
            /// Gets or sets the refresh action.
            /// </summary>
            public Func<RefreshableTokenProvider.AccessToken, Task> RefreshTokenAction { get; set; }

            public async Task<string> AuthorizeRequestAsync()
            {
                // A refresh happens when the remaining lifetime is below the threshold: ExpiresOn
                // 10:05, now 10:00 and threshold ten minutes give 5 < 10, so it refreshes; an
                // expired token has negative lifetime and always qualifies.
                if (this.RefreshTokenAction != null &&
                    (this.ExpiresOn - DateTimeOffset.UtcNow) < this.ExpirationThreshold)
                {
                    await this.RefreshTokenAction(this).ConfigureAwait(false);
                }

                // The header value uses the token value as it stands after any refresh above.
                return "Bearer " + this.TokenValue;
            }
        }
    }
}

using Cyverex.Graph.Client.OAuth.Authorization;
using Cyverex.Graph.Common.Utils;
using Cyverex.Graph.Common;
using System;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Providers
{
    /// <summary>
    /// The <see cref="ApiTokenProvider"/> providing api tokens.
    /// </summary>
    public sealed class ApiTokenProvider
    {
        /// <summary>
        /// Initializes an instance of the <see cref="ApiTokenProvider"/> class.
        /// </summary>
        /// <param name="parameters">The <see cref="ConnectionParameters"/>.</param>
        public ApiTokenProvider(ConnectionParameters parameters)
        {
            ExceptionHelper.CheckArgumentNotNull(parameters, nameof(parameters));
            this.Parameters = parameters;
        }

        /// <summary>
        /// Gets the connection parameters.
        /// </summary>
        public ConnectionParameters Parameters { get; private set; }

        /// <summary>
        /// Gets the access token.
        /// </summary>
        /// <returns></returns>
        public async Task<TokenResult> AcquireTokenResultAsync()
        {
            // Throws NotSupportedException for parameter types that ToGrantFlowParameters does not
            // handle.
            var parameters = ConnectionParametersHelper.ToGrantFlowParameters(this.Parameters);
            var grantFlow = GrantFlowFactory.CreateFromParameters(parameters);
            var tokenResponse = await grantFlow.PerformTokenRequestAsync().ConfigureAwait(false);
            // The time is taken after the response arrives, so expiry is measured from receipt.
            // Example: expires_in 3600 received at 10:00:05 gives ExpiresOn 11:00:05.
            var now = DateTimeOffset.UtcNow;

            return new TokenResult
            {
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                IdToken = tokenResponse.IdToken,
                ExpirationThreshold = this.Parameters.ExpirationThreshold,
                ExpiresOn = now.AddSeconds(tokenResponse.ExpiresIn),
                Scope = tokenResponse.Scope?.Split(
                    new[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries) ?? EmptyArray<string>.Instance
            };
        }

        /// <summary>
        /// The <see cref="TokenResult"/> for acquiring a token.
        /// </summary>
        public sealed class TokenResult
        {
            /// <summary>
            /// Gets or sets the access token.
            /// </summary>
            public string AccessToken { get; set; }

            /// <summary>
            /// Gets or sets the refresh token.
            /// </summary>
            public string RefreshToken { get; set; }

            /// <summary>
            /// Gets or sets the identifier token.
            /// </summary>
            public string IdToken { get; set; }

            /// <summary>
            /// Gets or sets the tenant.
            /// </summary>
            public string Tenant { get; set; }

            /// <summary>
            /// Gets or sets the user.
            /// </summary>
            public string User { get; set; }

            /// <summary>
            /// Gets or sets the expiration threshold.
            /// </summary>
            public TimeSpan ExpirationThreshold { get; set; }

            /// <summary>
            /// Gets or sets the expiration time.
            /// </summary>
            public DateTimeOffset ExpiresOn { get; set; }

            /// <summary>
            /// Gets or sets the scope.
            /// </summary>
            public string[] Scope { get; set; }
        }
    }
}

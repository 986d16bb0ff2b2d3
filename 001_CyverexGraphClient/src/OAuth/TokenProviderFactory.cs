using Cyverex.Graph.Common;
using Cyverex.Graph.Client.OAuth.Providers.Certificate;
using Cyverex.Graph.Client.OAuth.Providers;
using Cyverex.Graph.Client.OAuth.Providers.Oidc;

namespace Cyverex.Graph.Client.OAuth
{
    /// <summary>
    /// Chooses a token provider from the parameter subtype. The order of the type checks decides
    /// which provider wins.
    /// </summary>
    public static class TokenProviderFactory
    {
        /// <summary>
        /// Gets a <see cref="ITokenProvider"/> for the specified access token.
        /// </summary>
        /// <param name="accessToken">The access token string.</param>
        /// <returns>The <see cref="ITokenProvider"/>.</returns>
        public static ITokenProvider GetTokenProvider(string accessToken)
        {
            ExceptionHelper.CheckArgumentNotNull(accessToken, nameof(accessToken));
            // A fixed token is parsed once and never refreshed.
            return new AccessTokenTokenProvider(accessToken);
        }

        /// <summary>
        /// Gets a <see cref="ITokenProvider"/> for the specified connection parameters.
        /// </summary>
        /// <param name="parameters">The <see cref="ConnectionParameters"></see>.</param>
        /// <returns>The <see cref="ITokenProvider"/>.</returns>
        public static ITokenProvider GetTokenProvider(ConnectionParameters parameters)
        {
            ExceptionHelper.CheckArgumentNotNull(parameters, nameof(parameters));
            if (parameters is CertificateConnectionParameters certificateParameters)
            {
                return new CertificateTokenProvider(certificateParameters);
            }

            if (parameters is OidcConnectionParameters oidcParameters)
            {
                return new OidcTokenProvider(oidcParameters);
            }

            // Interactive parameters are cast to InteractiveConnectionParameters; any other
            // subtype marked Interactive throws InvalidCastException. All remaining
            // non-interactive types use the refreshable provider.
            return parameters.Interactive
                ? (ITokenProvider)new InteractiveTokenProvider((InteractiveConnectionParameters)parameters)
                : new RefreshableTokenProvider(parameters);
        }
    }
}

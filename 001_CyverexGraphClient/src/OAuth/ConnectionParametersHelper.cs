/*
 * Turns the public connection-parameter objects into the grant-flow parameter objects that the
 * grant flows in the Authorization namespace consume. ToGrantFlowParameters picks the flow from
 * the runtime type of its input. GetRefreshTokenGrantFlowParameters builds refresh-token
 * parameters from any connection parameters plus a refresh token supplied by the caller, which
 * lets a session started another way be renewed. Both copy the shared settings field by field:
 * authority, client id, scope, HTTP client builder, API client description and retry count. A new
 * shared setting therefore has to be added to every object initializer here.
 */
using Cyverex.Graph.Client.OAuth.Authorization;

namespace Cyverex.Graph.Client.OAuth
{
    internal static class ConnectionParametersHelper
    {
        /// <summary>
        /// The type tests run in a fixed order: password, then authorization code, then refresh
        /// token, and the first match wins. A subtype of one of these goes to whichever check it
        /// meets first. A null argument fails every is-test, and so does any other parameter type;
        /// both end in NotSupportedException.
        /// </summary>
        internal static GrantFlowParameters ToGrantFlowParameters(ConnectionParameters connectionParameters)
        {
            if (connectionParameters is PasswordConnectionParameters passwordParameters)
            {
                // Only this branch carries user credentials. The SecureString password is assigned
                // across unchanged and is not converted to a plain string here.
                return new PasswordGrantFlowParameters
                {
                    Authority = passwordParameters.Authority,
                    ClientId = passwordParameters.ClientId,
                    Scope = passwordParameters.Scope,

                    UserId = passwordParameters.UserId,
                    Password = passwordParameters.Password,
                    AuthProvider = passwordParameters.AuthProvider,
                    ClientBuilder = passwordParameters.ClientBuilder,
                    ApiClient = passwordParameters.ApiClient,
                    ApiClientVersion = passwordParameters.ApiClientVersion,
                    ApiClientCpu = passwordParameters.ApiClientCpu,
                    ApiClientOs = passwordParameters.ApiClientOs,
                    RetryCount = passwordParameters.RetryCount,
                };
            }

            if (connectionParameters is AuthorizationCodeConnectionParameters authorizationCodeParameters)
            {
                return new AuthorizationCodeGrantFlowParameters
                {
                    Authority = connectionParameters.Authority,
                    ClientId = connectionParameters.ClientId,
                    Scope = connectionParameters.Scope,

                    AuthorizeEndpoint = authorizationCodeParameters.AuthorizeEndpoint,
                    AuthProvider = authorizationCodeParameters.AuthProvider,
                    RedirectUrl = authorizationCodeParameters.RedirectUri,
                    Code = authorizationCodeParameters.Code,
                    ClientBuilder = authorizationCodeParameters.ClientBuilder,
                    ApiClient = authorizationCodeParameters.ApiClient,
                    ApiClientVersion = authorizationCodeParameters.ApiClientVersion,
                    ApiClientCpu = authorizationCodeParameters.ApiClientCpu,
                    ApiClientOs = authorizationCodeParameters.ApiClientOs,
                    RetryCount = authorizationCodeParameters.RetryCount,
                };
            }

            if (connectionParameters is RefreshTokenConnectionParameters refreshTokenParameters)
            {
                // This branch takes the refresh token stored on the parameters object, whereas
                // GetRefreshTokenGrantFlowParameters below takes it as an argument.
                return new RefreshTokenGrantFlowParameters
                {
                    Authority = connectionParameters.Authority,
                    ClientId = connectionParameters.ClientId,
                    Scope = connectionParameters.Scope,

                    RefreshToken = refreshTokenParameters.RefreshToken,
                    ClientBuilder = refreshTokenParameters.ClientBuilder,
                    ApiClient = refreshTokenParameters.ApiClient,
                    ApiClientVersion = refreshTokenParameters.ApiClientVersion,
                    ApiClientCpu = refreshTokenParameters.ApiClientCpu,
                    ApiClientOs = refreshTokenParameters.ApiClientOs,
                    RetryCount = refreshTokenParameters.RetryCount,
                };
            }

            // Reached for null and for any parameter type without a branch above. In
            // TokenProviderFactory, certificate and OIDC parameters go to their own providers
            // instead of reaching this helper.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// The input may be of any connection-parameter type, and the refresh token comes from the
        /// caller rather than from the object. RefreshableTokenProvider passes the token from its
        /// latest token response here. AuthProvider is not copied into the result.
        /// </summary>
        internal static RefreshTokenGrantFlowParameters GetRefreshTokenGrantFlowParameters(
            ConnectionParameters connectionParameters, 
            string refreshToken)
        {
            return new RefreshTokenGrantFlowParameters
            {
                Authority = connectionParameters.Authority,
                ClientId = connectionParameters.ClientId,
                Scope = connectionParameters.Scope,

                RefreshToken = refreshToken,
                ClientBuilder = connectionParameters.ClientBuilder,
                ApiClient = connectionParameters.ApiClient,
                ApiClientVersion = connectionParameters.ApiClientVersion,
                ApiClientCpu = connectionParameters.ApiClientCpu,
                ApiClientOs = connectionParameters.ApiClientOs,
                RetryCount = connectionParameters.RetryCount
            };
        }
    }
}

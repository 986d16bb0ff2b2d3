/*
 * Standard OAuth 2.0 parameter names for token requests and responses: grant type and credentials
 * going out, and tokens, lifetime and error fields coming back.
 */
namespace Cyverex.Graph.Client.OAuth.Providers
{
    internal static class OAuthParams
    {
        /// <summary>
        /// This is a grant_type value, not a parameter name like its neighbours.
        /// </summary>
        internal const string AuthorizationCode = "authorization_code";

        internal const string Code = "code";

        internal const string GrantType = "grant_type";

        internal const string ClientId = "client_id";

        internal const string Username = "username";

        internal const string Password = "password";

        internal const string Scope = "scope";

        internal const string RefreshToken = "refresh_token";

        internal const string AccessToken = "access_token";

        /// <summary>
        /// In OAuth token responses, expires_in counts seconds.
        /// </summary>
        internal const string ExpiresIn = "expires_in";

        internal const string AcrValues = "acr_values";

        internal const string Error = "error";

        internal const string ErrorDescription = "error_description";

        internal const string ErrorUri = "error_uri";
    }
}

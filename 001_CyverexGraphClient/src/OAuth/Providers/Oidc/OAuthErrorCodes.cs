/*
 * invalid_grant matches the standard OAuth error code; unknown_error is not one of the standard
 * codes.
 */
namespace Cyverex.Graph.Client.OAuth.Providers.Oidc
{
    internal static class OAuthErrorCodes
    {
        internal const string UnknownError = "unknown_error";

        internal const string InvalidGrant = "invalid_grant";
    }
}

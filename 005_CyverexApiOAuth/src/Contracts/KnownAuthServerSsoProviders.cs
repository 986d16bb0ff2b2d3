using System;

namespace Cyverex.Api.OAuth.Contracts
{
    /// <summary>
    /// The sign-in providers the authentication server knows by name; names compare without regard to case.
    /// </summary>
    public static class KnownAuthServerSsoProviders
    {
        public const string Password = "Password";
        public const string Windows = "Windows";
        public const string EntraId = "EntraId";
        public const string Okta = "Okta";
        public const string PingFederate = "PingFederate";

        /// <summary>
        /// The scopes an external sign-in provider is asked for when its settings name none.
        /// </summary>
        public static readonly string[] DefaultScopes = { "openid", "profile", "email" };

        public static bool IsEntraIdProvider(string name)
        {
            return string.Equals(name, EntraId, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsOktaProvider(string name)
        {
            return string.Equals(name, Okta, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsPingFederateProvider(string name)
        {
            return string.Equals(name, PingFederate, StringComparison.OrdinalIgnoreCase);
        }
    }
}

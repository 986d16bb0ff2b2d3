/*
 * Collects claim type URIs, value types and issuer names for claims. WellKnownClaims and
 * ClaimTypes mirror the standard .NET System.Security.Claims constants, while OAuthClaims and
 * O365Claims define the product's own claims under a URN prefix.
 */
using System;

namespace Cyverex.Api.Core.Contracts
{
    public static class SecurityConstants
    {
        public static class WellKnownClaims
        {
            /// <summary>
            /// Same value as System.Security.Claims.ClaimTypes.NameIdentifier, so claims created
            /// with either constant compare equal.
            /// </summary>
            public const string NameIdentifier = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
            public const string Name = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";

            /// <summary>
            /// Matches ClaimTypes.PrimarySid; MemberOfSid below matches ClaimTypes.GroupSid.
            /// </summary>
            public const string Sid = "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid";

            // Role claims (Microsoft)
            public const string MsRole = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";

            public const string MemberOfSid = "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid";
        }

        public static class ClaimTypes
        {
            /// <summary>
            /// Claim value type for plain strings, equal to ClaimValueTypes.String.
            /// </summary>
            public const string String = "http://www.w3.org/2001/XMLSchema#string";
        }

        /// <summary>
        /// OAuth Claims
        /// </summary>
        public static class OAuthClaims
        {
            /// <summary>
            /// Issuer name paired with the OAuth claims below; it is a plain string, not a URI.
            /// </summary>
            public const string Issuer = "Daltator";
            /// <summary>
            /// Derived claim types are concatenated at compile time. For example, Scope is
            /// "urn:claimType-cyverex-com:PolicyManager:api:oauth:scope". Changing Prefix renames
            /// every one of them.
            /// </summary>
            public const string Prefix = @"urn:claimType-cyverex-com:PolicyManager:api:oauth";
            public const string IdentityType = @Prefix + ":identityType";
            public const string Scope = @Prefix + ":scope";
            public const string Client = @Prefix + ":client";
        }

        /// <summary>
        /// O365 Claims
        /// </summary>
        public static class O365Claims
        {
            public const string Issuer = "MS365";
            public const string Prefix = @"urn:ms365";

            /// <summary>
            /// Built the same way as the OAuth claims, so AccessToken is urn:ms365:access_token and
            /// MemberOf is urn:ms365:memberOf.
            /// </summary>
            public const string AccessToken = @Prefix + ":access_token";
            public const string RefreshToken = @Prefix + ":refresh_token";
            public const string MemberOf = @Prefix + ":memberOf";
            public const string Id = @Prefix + ":id";
            public const string UserPrincipalName = @Prefix + ":userPrincipalName";
            public const string DisplayName = @Prefix + ":displayName";
        }
    }
}

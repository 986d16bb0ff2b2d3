/*
 * Issuer names and claim type strings for three identity sources, MS365, Windows and Okta, each in
 * its own nested static class. Each class holds an Issuer, a urn Prefix and claim types that
 * extend that prefix. ClaimType adds the value type used for string claims.
 */
namespace Cyverex.PolicyManager.Common.Security
{
    public static class Constants
    {
        public static class Ms365
        {
            public const string Issuer = "MS365";
            /// <summary>
            /// The claim types below are Prefix plus a colon and a suffix, but each is written out
            /// in full rather than built from Prefix, so changing Prefix does not change them.
            /// </summary>
            public const string Prefix = "urn:ms365";
            public const string AccessToken = "urn:ms365:access_token";
            public const string RefreshToken = "urn:ms365:refresh_token";
            public const string MemberOf = "urn:ms365:memberOf";

            public const string Id = "urn:ms365:id";

            public const string AltId = "urn:ms365:altid";
            public const string UserPrincipalName = "urn:ms365:userPrincipalName";
            public const string DisplayName = "urn:ms365:displayName";
            /// <summary>
            /// The on-premises claim types use an ad infix in their values, for example OnPremSid
            /// is urn:ms365:adSid.
            /// </summary>
            public const string OnPremDN = "urn:ms365:adDN";
            public const string OnPremSid = "urn:ms365:adSid";
            public const string OnPremId = "urn:ms365:adId";
            public const string OnPremUpn = "urn:ms365:adUpn";
            public const string OnPremSync = "urn:ms365:adSync";
        }

        public static class Windows
        {
            public const string Issuer = "Win";
            public const string Prefix = "urn:win";
            public const string Id = "urn:win:id";
            public const string Sid = "urn:win:sid";
            public const string Dn = "urn:win:dn";
            public const string Upn = "urn:win:upn";
            public const string MemberOf = "urn:win:memberOf";
            public const string DisplayName = "urn:win:displayName";
        }

        public static class Okta
        {
            public const string Issuer = "Okta";
            public const string Prefix = "urn:okta";
            public const string Id = "urn:okta:id";
            public const string IdToken = "urn:okta:idTkn";
            public const string Subject = "urn:okta:sub";
        }

        public static class ClaimType
        {
            /// <summary>
            /// This is the XML Schema string type identifier, the same text as
            /// ClaimValueTypes.String in System.Security.Claims.
            /// </summary>
            public const string String = "http://www.w3.org/2001/XMLSchema#string";
        }
    }
}

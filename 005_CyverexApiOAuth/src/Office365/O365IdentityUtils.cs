/*
 * Builds a minimal Office 365 claims identity holding the identity-type marker, the access token
 * and, when present, the refresh token. Identity.Name is keyed on the standard name claim type, so
 * it is null until such a claim is added.
 */
using Newtonsoft.Json.Linq;
using System.Security.Claims;

namespace Cyverex.Api.OAuth.Office365
{
    internal static class O365IdentityUtils
    {
        internal static ClaimsIdentity CreateIdentity(
            string accessToken,
            string refreshToken,
            JObject userInfo,
            JObject memberOf
        )
        {
            var identity = new ClaimsIdentity(
                new Claim[] { },
                "Microsoft",
                ClaimTypes.Name,
                ClaimTypes.Role
            );
            identity.AddClaim(new Claim("urn:claimType-cyverex-com:PolicyManager:api:oauth:identityType", "o365", ClaimValueTypes.String, "Daltator"));
            identity.AddClaim(new Claim("urn:ms365:access_token", accessToken, ClaimValueTypes.String, "MS365"));
            // A null or blank refresh token adds no claim, so readers of this identity must allow
            // that claim to be absent.
            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                identity.AddClaim(new Claim("urn:ms365:refresh_token", refreshToken, ClaimValueTypes.String, "MS365"));
            }
            return identity;
        }
    }
}

using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Cyverex.PolicyManagerUI.Extensions
{
    /// <summary>
    /// Claims the Microsoft 365 dialogs read from an access token they were just given by the sign-in
    /// (M365Authenticator). The token is read, not validated: its receiver (Microsoft Graph, the service)
    /// validates it.
    /// </summary>
    public static class AccessTokenExtensions
    {
        /// <summary>The tenant the token was issued in (its "tid" claim); null when it carries none.</summary>
        public static string GetTid(this string accessToken)
        {
            return new JwtSecurityTokenHandler().ReadJwtToken(accessToken).Claims
                .FirstOrDefault(claim => claim.Type == "tid")?.Value;
        }

        /// <summary>The sign-in passed multi-factor authentication (an "amr" claim of "mfa").</summary>
        public static bool GetIsMFa(this string accessToken)
        {
            return new JwtSecurityTokenHandler().ReadJwtToken(accessToken).Claims
                .Any(claim => claim.Type == "amr" && string.Equals(claim.Value, "mfa", StringComparison.OrdinalIgnoreCase));
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Graph.Common;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.Api.Core.Contracts.Extensions
{
    /// <summary>
    /// Extensions for ClaimsPrincipal
    /// </summary>
    public static class ClaimsPrincipalExtensions
    {
        /// <summary>
        /// Returns an instance of an authenication info based 
        /// on the provided claims principal.
        /// </summary>
        /// <param name="principal">ClaimsPrincipal</param>
        /// <returns>AuthenticationInfo</returns>
        public static AuthenticationInfo ToAuthenticationInfo(this ClaimsPrincipal principal)
        {
            ExceptionHelper.CheckArgumentNotNull(principal, "principal");

            var info = new AuthenticationInfo();
            info.AuthType = GetAuthType(principal);

            var claims = new List<AuthClaim>();
            foreach (var claim in principal.Claims)
            {
                var authClaim = new AuthClaim
                {
                    Issuer = claim.Issuer,
                    OriginalIssuer = claim.OriginalIssuer,
                    Type = claim.Type,
                    Value = claim.Value,
                    ValueType = claim.ValueType
                };
                // Claims without properties keep Properties null so no empty elements are
                // serialized.
                if (claim.Properties.Count > 0)
                {
                    authClaim.Properties = claim.Properties.Select(z =>
                        new AuthClaimProperty { Name = z.Key, Value = z.Value }).ToList();
                }
                claims.Add(authClaim);
            }
            // No claims at all stores null, so readers of Claims must handle null.
            info.Claims = claims.Count > 0 ? claims : null;

            return info;
        }

        private static IdentityType GetAuthType(ClaimsPrincipal principal)
        {
            // Only an identity-type claim of exactly "o365" maps to O365; anything else,
            // including a missing claim, maps to Windows.
            if (principal.FindFirst("urn:claimType-cyverex-com:PolicyManager:api:oauth:identityType")?.Value == "o365")
                return IdentityType.O365;

            return IdentityType.Windows;
        }
    }
}

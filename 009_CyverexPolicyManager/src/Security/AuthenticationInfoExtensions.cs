/*
 * Turns transport-level authentication info into an AdminPrincipal that holds a single
 * AdminIdentity, and the identity's concrete type follows AuthType. Each AuthClaim is copied into
 * a System.Security.Claims.Claim along with its properties. For Windows logins, primary and group
 * SID claims are first renamed to win-prefixed claim types with a fixed issuer. O365 and Okta
 * claims pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common.Security;

using AuthClaim = Cyverex.Api.Core.Contracts.Security.AuthClaim;
using AuthClaimProperty = Cyverex.Api.Core.Contracts.Security.AuthClaimProperty;

namespace Cyverex.PolicyManager.Security
{
    internal static class AuthenticationInfoExtensions
    {
        /// <summary>
        /// Converts the specific authentication info into a Cyverex Administrator admin principal.
        /// </summary>
        /// <param name="authenticationInfo">Authentication info.</param>
        /// <seealso cref="AdminPrincipal"/>
        internal static AdminPrincipal ToAdminPrincipal(this AuthenticationInfo authenticationInfo)
        {
            // Null input fails fast. Any AuthType other than O365, Windows or Okta reaches the
            // default branch and throws NotSupportedException with the type name, so adminIdentity
            // is never null at the return.
            if (authenticationInfo == null)
                throw new ArgumentNullException(nameof(authenticationInfo));

            AdminIdentity adminIdentity = null;
            switch (authenticationInfo.AuthType)
            {
                case IdentityType.O365:
                    // When Claims is null, the null-conditional yields null rather than an empty
                    // sequence. Here and in the Okta branch the identity constructor then receives
                    // null, whereas the Windows branch receives an empty list.
                    adminIdentity = new Ms365Identity(authenticationInfo.Claims?.Select(a => a.ToClaim()));
                    break;
                case IdentityType.Windows:
                    adminIdentity = new WinIdentity(GetWindowsClaims(authenticationInfo.Claims));
                    break;
                case IdentityType.Okta:
                    adminIdentity = new OktaIdentity(authenticationInfo.Claims?.Select(a => a.ToClaim()));
                    break;   
                default:
                    throw new NotSupportedException(authenticationInfo.AuthType.ToString());
            }

            // The principal takes its authentication type from the identity just built and wraps
            // only that one identity.
            return new AdminPrincipal(adminIdentity.AuthenticationType, new AdminIdentity[] { adminIdentity });
        }

        /// <summary>
        /// Converts the authentication claim into standard a System.Security.Claims.Claim.
        /// </summary>
        /// <param name="claim">Claim.</param>
        private static Claim ToClaim(this AuthClaim claim)
        {
            // Properties are copied by name through the indexer, so a repeated property name keeps
            // its last value instead of throwing.
            var adminClaim = new Claim(claim.Type, claim.Value, claim.ValueType, claim.Issuer, claim.OriginalIssuer);
            if (claim.Properties != null)
            {
                foreach (AuthClaimProperty property in claim.Properties)
                {
                    adminClaim.Properties[property.Name] = property.Value;
                }
            }

            return adminClaim;
        }

        /// <summary>
        /// Extracts Windows claims from a list of authentication claims.
        /// </summary>
        /// <param name="claims">Authentication claims.</param>
        private static IEnumerable<Claim> GetWindowsClaims(IEnumerable<AuthClaim> claims)
        {
            var adminClaims = new List<Claim>();
            if (claims != null)
            {
                foreach (AuthClaim claim in claims)
                {
                    // Type matching is exact and case-sensitive. A primarysid claim becomes
                    // urn:win:sid and each groupsid claim becomes urn:win:memberOf, both reissued
                    // as string claims by Win. Every other claim is copied as is.
                    if (claim.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid")
                        adminClaims.Add(CreateWinStringClaim("urn:win:sid", claim.Value));     
                    else if (claim.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid")
                        adminClaims.Add(CreateWinStringClaim("urn:win:memberOf", claim.Value));     
                    else
                        adminClaims.Add(claim.ToClaim());
                }
            }

            return adminClaims;
        }

        private static Claim CreateWinStringClaim(string name, string value)
        {
            return new Claim(name, value, "http://www.w3.org/2001/XMLSchema#string", "Win");
        }
    }
}

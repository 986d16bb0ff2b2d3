using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using Cyverex.PolicyManager.Common.Properties;

namespace Cyverex.PolicyManager.Common.Security
{
    /// <summary>
    /// Represents a Microsoft 365 identity.
    /// </summary>
    public sealed class Ms365Identity : AdminIdentity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Ms365Identity"/> class.
        /// </summary>
        /// <param name="claims">Claims</param>
        public Ms365Identity(IEnumerable<Claim> claims)
                            : base(IdentityType.O365.ToString(), claims)
        {
        }

        /// <summary>
        /// Gets the user's display name.
        /// </summary>
        public override string DisplayName => this.Claims.GetStringClaim("urn:ms365:displayName");

        /// <summary>
        /// Gets the user's ID.
        /// </summary>
        public override string Id => this.Claims.GetStringClaim("urn:ms365:id");

        /// <summary>
        /// Gets the user's Azure ID (ObjectId).
        /// </summary>
        public Guid ObjectId => this.Claims.GetGuidClaim("urn:ms365:id");

        /// <summary>
        /// Gets the user principal name.
        /// </summary>
        public string UserPrincipalName => this.Claims.GetStringClaim("urn:ms365:userPrincipalName");

        /// <summary>
        /// Gets the Azure group membership.
        /// </summary>
        public IEnumerable<Guid> MemberOfGroups => this.Claims.GetGuidClaims("urn:ms365:memberOf");

        /// <summary>
        /// Gets the on-premises SID (if hybrid).
        /// </summary>
        public string OnPremSid => this.Claims.GetStringClaim("urn:ms365:adSid");

        /// <summary>
        /// Gets a value indicating whether the user is on-prem synced.
        /// </summary>
        public bool OnPremSynced => this.Claims.GetStringClaim("urn:ms365:adSync")?.ToLower() == "true";

        /// <summary>
        /// Gets the on-premises ImmutableID (if hybrid).
        /// </summary>
        public string OnPremImmId => this.Claims.GetStringClaim("urn:ms365:adId");

        /// <summary>
        /// Gets the on-premises distinguished name (if hybrid).
        /// </summary>
        public string OnPremDn => this.Claims.GetStringClaim("urn:ms365:adDN");

        /// <summary>
        /// Gets the on-premises UPN (if hybrid).
        /// </summary>
        public string OnPremUpn => this.Claims.GetStringClaim("urn:ms365:adUpn");
    }

    /// <summary>
    /// represents an Okta identity.
    /// </summary>
    public sealed class OktaIdentity : AdminIdentity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OktaIdentity"/> class.
        /// </summary>
        /// <param name="claims">Claims</param>
        public OktaIdentity(IEnumerable<Claim> claims)
                            : base(IdentityType.Okta.ToString(), claims)
        {
        }

        /// <summary>
        /// Gets the user's display name.
        /// </summary>
        public override string DisplayName => this.Subject;

        /// <summary>
        /// Gets the user's ID.
        /// </summary>
        public override string Id => this.Claims.GetStringClaim("urn:okta:id");

        /// <summary>
        /// Gets the user's email.
        /// </summary>
        public string Subject => this.Claims.GetStringClaim("urn:okta:sub");

        /// <summary>
        /// Gets the JWT ID Token.
        /// </summary>
        public string IdToken => this.Claims.GetStringClaim("urn:okta:idTkn");
    }

    /// <summary>
    /// Represents a Windows identity.
    /// </summary>
    public sealed class WinIdentity : AdminIdentity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WinIdentity"/> class.
        /// </summary>
        /// <param name="claims">Claims</param>
        public WinIdentity(IEnumerable<Claim> claims)
                            : base(IdentityType.Windows.ToString(), claims)
        {
        }

        /// <summary>
        /// Gets the user's display name.
        /// </summary>
        public override string DisplayName => this.Claims.GetStringClaim("urn:win:displayName") ?? this.Name;

        /// <summary>
        /// Gets the user's ID.
        /// </summary>
        public override string Id => this.Claims.GetStringClaim("urn:win:id");

        /// <summary>
        /// Gets the user's account name.
        /// </summary>
        public override string Name => this.Claims.GetStringClaim(NameClaimType);

        /// <summary>
        /// Gets the user's SID.
        /// </summary>
        public SecurityIdentifier Sid => this.Claims.GetSidClaim("urn:win:sid");

        /// <summary>
        /// Gets the user's group membership SIDs.
        /// </summary>
        public IEnumerable<SecurityIdentifier> MemberOfGroups => this.Claims.GetSidClaims("urn:win:memberOf");

        /// <summary>
        /// Sets user's display name.
        /// </summary>
        /// <param name="displayName">The new display name of the user.</param>
        public void SetDisplayName(string displayName)
        {
            // The lookup ignores case, so an existing claim typed with different casing is still
            // replaced, and the new claim always uses the lower-case type.
            var claim = this.Claims.Where(c => string.Equals(c.Type, "urn:win:displayName", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            // Only the first matching claim is removed; any further display-name claims stay in
            // place.
            if (claim != null)
            {
                // Removing before adding keeps a single display-name claim when SetDisplayName is
                // called repeatedly.
                this.RemoveClaim(claim);
            }

            // A null argument only clears the claim, after which DisplayName falls back to Name.
            if (displayName != null)
            {
                // The new claim takes the default issuer and the string value type.
                this.AddClaim(new Claim("urn:win:displayName", displayName));
            }
        }
    }
}

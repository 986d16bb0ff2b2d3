using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Security
{
    /// <summary>
    /// Represents an identity that is based on user's claims.
    /// </summary>
    public abstract class ClaimBasedIdentity
    {
        /// <summary>
        /// Gets the string representing the user's display name.
        /// </summary>
        public abstract string DisplayName { get; }

        /// <summary>
        /// Gets the type of the identity.
        /// </summary>
        [JsonIgnore]
        public abstract IdentityType IdentityType { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClaimBasedIdentity"/> class.
        /// </summary>
        /// <param name="claimsCollection">User claims.</param>
        protected ClaimBasedIdentity(IEnumerable<Claim> claimsCollection)
        {
            // A null collection is rejected here, but an empty one is accepted and yields an
            // identity with no claims.
            if (claimsCollection == null)
            {
                throw new ArgumentNullException(nameof(claimsCollection));
            }

            // The sequence is kept as given rather than copied, so a lazy enumerable is
            // re-evaluated on every read of Claims.
            this.Claims = claimsCollection;
        }

        /// <summary>
        /// Gets the user claims.
        /// </summary>
        public IEnumerable<Claim> Claims { get; protected set; }

        /// <summary>
        /// Gets the non-native dditional identities.
        /// </summary>
        public IEnumerable<ClaimBasedIdentity> HybridIdentities { get; protected set; }

        /// <summary>
        /// Gets an identity of the specified type <paramref name="identityType"/>.
        /// </summary>
        /// <param name="identityType">The type of the identity to retrieve.</param>
        /// <returns>The identity, or null if there are no identities corresponding to the specified identity type.</returns>
        public ClaimBasedIdentity GetIdentityByType(IdentityType identityType)
        {
            // Returns null both when HybridIdentities was never set and when no hybrid identity
            // has the requested type; only the first match is returned.
            return this.HybridIdentities?.FirstOrDefault(c => c.IdentityType == identityType);
        }

        /// <summary>
        /// Converts this identity into JSON-friendly <see cref="JsonIdentity"/>.
        /// </summary>
        /// <returns>New <see cref="JsonIdentity"/> object.</returns>
        public JsonIdentity ToJsonIdentity()
        {
            // The resulting JsonIdentity gets no Type here, so its "type" field serializes as null
            // unless the caller sets it.
            return new JsonIdentity
            {
                Claims = this.Claims?.Select(c =>
                {
                    var claim = new JsonClaim
                    {
                        Issuer = c.Issuer,
                        OriginalIssuer = c.OriginalIssuer,
                        Type = c.Type,
                        Value = c.Value,
                        ValueType = c.ValueType
                    };

                    // Properties stays null for claims without properties, so the JSON carries
                    // "P": null instead of an empty list.
                    if (c.Properties?.Count > 0)
                    {
                        // Each claim property becomes a name/value pair; the order follows the
                        // claim's property dictionary.
                        claim.Properties = c.Properties.Select(f => new JsonClaimProperty
                        {
                            Name = f.Key,
                            Value = f.Value
                        }).ToList();
                    }

                    return claim;
                }).ToList()
            };
        }
    }
}

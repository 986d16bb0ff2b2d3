using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Xml.Serialization;

namespace Cyverex.Api.Core.Contracts.Security.Xml
{
    /// <summary>
    /// Serializes the ClaimsPrincipal.
    /// </summary>
    [XmlRoot("CP")]
    public sealed class XmlPrincipal
    {

        /// <summary>
        /// Gets or sets the identity.
        /// </summary>
        [XmlElement("I")]
        public XmlIdentity Identity { get; set; }

        /// <summary>
        /// Gets or sets the claims.
        /// </summary>
        [XmlElement("C")]
        public List<XmlClaim> Claims { get; set; }

        /// <summary>
        /// Deserializes into an actual claims principal.
        /// </summary>
        /// <returns>A claims principal</returns>
        public ClaimsPrincipal ToPrincipal()
        {
            var identity = Identity == null ? null : new GenericIdentity(Identity.Name ?? string.Empty, Identity.Type ?? string.Empty);
            // Missing claims become an empty list rather than null.
            var claims = Claims == null ? new List<Claim>() : Claims.Select(z => z.ToClaim()).ToList();
            // With no stored Identity, the claims are kept on an unauthenticated identity.
            if (identity == null)
            {
                return new ClaimsPrincipal(new ClaimsIdentity(claims));
            }
            identity.AddClaims(claims);
            return new ClaimsPrincipal(identity);
        }

        /// <summary>
        /// Converts and Xml Serializable principal from an actual <see cref="ClaimsPrincipal"/>.
        /// </summary>
        /// <param name="principal">Actual claims principal</param>
        /// <returns>A serializable xml object representing the principal.</returns>
        public static XmlPrincipal FromPrincipal(ClaimsPrincipal principal)
        {
            // Only the primary identity's name and type are kept, while Claims gathers claims from
            // every identity of the principal.
            return new XmlPrincipal
            {
                Identity = principal.Identity != null ?
                    new XmlIdentity
                    {
                        Name = principal.Identity.Name,
                        Type = principal.Identity.AuthenticationType
                    } : null,
                Claims = principal.Claims.Select(z => XmlClaim.FromClaim(z)).ToList()
            };
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Xml.Serialization;

namespace Cyverex.Api.Core.Contracts.Security.Xml
{
    /// <summary>
    /// XmlClaim for serializing ClaimsIdentity.
    /// </summary>
    public sealed class XmlClaim
    {
        /// <summary>
        /// Gets or sets the claim issuer.
        /// </summary>
        [XmlAttribute("i")]
        public string Issuer { get; set; }

        /// <summary>
        /// Gets or sets the claim original issuer.
        /// </summary>
        [XmlAttribute("oi")]
        public string OriginalIssuer { get; set; }

        /// <summary>
        /// Gets or sets the claim Type.
        /// </summary>
        [XmlAttribute("t")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the claim value.
        /// </summary>
        [XmlElement("V")]
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the claim value type.
        /// </summary>
        [XmlAttribute("vt")]
        public string ValueType { get; set; }

        /// <summary>
        /// Gets or sets the claim properties.
        /// </summary>
        [XmlElement("P")]
        public List<XmlClaimProperty> Properties { get; set; }

        /// <summary>
        /// Converts this instance into an actual claim.
        /// </summary>
        /// <returns>A cliam</returns>
        public Claim ToClaim()
        {
            // Null Type or Value make the Claim constructor throw, so deserialized claims need
            // both.
            var claim = new Claim(Type, Value, ValueType, Issuer, OriginalIssuer);
            if (Properties != null)
            {
                foreach (var p in Properties)
                {
                    // Properties.Add throws on a duplicate name, so repeated property names in the
                    // XML fail the conversion.
                    claim.Properties.Add(p.Name, p.Value);
                }
            }
            return claim;
        }

        /// <summary>
        /// Converts an existing claim into an Xml serializable claim.
        /// </summary>
        /// <param name="claim">Claim </param>
        /// <returns>An Xml serializable object. Claim info</returns>
        public static XmlClaim FromClaim(Claim claim)
        {
            var xmlClaim = new XmlClaim
            {
                Issuer = claim.Issuer,
                OriginalIssuer = claim.OriginalIssuer,
                Type = claim.Type,
                Value = claim.Value,
                ValueType = claim.ValueType
            };
            // An empty property dictionary still yields an empty list, so ToClaim round-trips it
            // with no properties.
            if (claim.Properties != null)
            {
                xmlClaim.Properties = claim.Properties.Select(z =>
                    new XmlClaimProperty { Name = z.Key, Value = z.Value }).ToList();
            }
            return xmlClaim;
        }
    }

}

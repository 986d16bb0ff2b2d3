using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Linq;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.Api.Core.Contracts.Security
{
    /// <summary>
    /// Authentication ticket information.
    /// </summary>
    public sealed class AuthenticationInfo
    {
        /// <summary>
        /// XmlSerializer construction generates code, so one shared static instance is reused for
        /// every call.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AuthenticationInfo));

        /// <summary>
        /// Gets or sets the authentication principal's type.
        /// </summary>
        [XmlAttribute]
        public IdentityType AuthType { get; set; }

        /// <summary>
        /// The authenticated user display name.
        /// </summary>
        [XmlIgnore]
        public string DisplayName
        {
            get
            {
                // Claims is null both when never set and when ToAuthenticationInfo found no
                // claims; both cases give null here.
                if (Claims == null)
                    return null;
                // Takes the first name claim, matching its type case-insensitively; null when no
                // such claim exists.
                return (from x in Claims
                        where string.Equals(x.Type, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", System.StringComparison.OrdinalIgnoreCase)
                        select x.Value).FirstOrDefault();
            }
        }

        /// <summary>
        /// The authenticated user's object ID.
        /// </summary>
        [XmlAttribute]
        public System.Guid ObjectId { get; set; }

        /// <summary>
        /// The authenticated user's sid.
        /// </summary>
        [XmlIgnore]
        public string ObjectSid
        {
            get
            {
                if (Claims == null)
                    return null;
                // Same lookup as DisplayName but for the primary SID claim type.
                return (from x in Claims
                        where string.Equals(x.Type, "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid", System.StringComparison.OrdinalIgnoreCase)
                        select x.Value).FirstOrDefault();
            }
        }

        /// <summary>
        /// Gets or sets the authentication principal's claims.
        /// </summary>
        [XmlElement("Claim")]
        public List<AuthClaim> Claims { get; set; }

        /// <summary>
        /// Converts the ticket to XML string.
        /// </summary>
        public string ToXml()
        {
            var sb = new StringBuilder();
            // The declaration is written by hand and the writer told to omit its own, since
            // writing to a StringBuilder would otherwise declare UTF-16.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            var settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8, OmitXmlDeclaration = true };
            using (var writer = XmlWriter.Create(sb, settings))
            {
                Serializer.Serialize(writer, this);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deserialzes the ticket from XML.
        /// </summary>
        public static AuthenticationInfo FromXml(string xml)
        {
            try
            {
                // DTD processing is prohibited so documents with DTDs are rejected instead of
                // expanded.
                using (XmlReader reader = new XmlTextReader(new StringReader(xml)) { DtdProcessing = DtdProcessing.Prohibit })
                {
                    var result = (AuthenticationInfo)Serializer.Deserialize(reader);
                    return result;
                }
            }
            catch (System.Exception)
            {
                // Any parse or serializer failure turns into null, so callers must check for null
                // rather than catch.
                return null;
            }
        }
    }

    /// <summary>
    /// Authentication claim.
    /// </summary>
    public sealed class AuthClaim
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
        /// Gets or sets the claim properties.
        /// </summary>
        [XmlElement("P")]
        public List<AuthClaimProperty> Properties { get; set; }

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
    }

    /// <summary>
    /// Authentication claim property.
    /// </summary>
    public sealed class AuthClaimProperty
    {
        /// <summary>
        /// Gets or sets the name of the claim property.
        /// </summary>
        [XmlAttribute("n")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value of the claim property.
        /// </summary>
        [XmlElement("V")]
        public string Value { get; set; }
    }

}

using System.Xml.Serialization;

namespace Cyverex.Api.Core.Contracts.Security.Xml
{
    /// <summary>
    /// XmlClaimProperty
    /// </summary>
    public sealed class XmlClaimProperty
    {
        /// <summary>
        /// Gets or sets the name of the claim property.
        /// </summary>
        [XmlAttribute("n")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value of the claim property.
        /// </summary>
        [XmlElement("v")]
        public string Value { get; set; }

    }
}

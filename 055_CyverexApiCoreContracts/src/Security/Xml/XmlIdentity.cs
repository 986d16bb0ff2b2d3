using System.Xml.Serialization;

namespace Cyverex.Api.Core.Contracts.Security.Xml
{
    /// <summary>
    /// Serialize the ClaimsIdentity.
    /// </summary>
    public sealed class XmlIdentity
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [XmlAttribute("n")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        [XmlAttribute("t")]
        public string Type { get; set; }
    }

}

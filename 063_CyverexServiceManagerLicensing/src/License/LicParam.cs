namespace Cyverex.ServiceManager.Licensing.License
{
    using System.Xml.Serialization;

    /// <summary>
    /// Represents an additional parameter of a license.
    /// </summary>
    public class LicParam
    {
        /// <summary>
        /// Gets or sets the parameter name.
        /// </summary>
        [XmlAttribute("name")]
        public string? Key { get; set; }

        /// <summary>
        /// Gets or sets teh parameter value.
        /// </summary>
        [XmlText]
        public string? Value { get; set; }
    }
}

namespace Cyverex.License {
    using System.Xml.Serialization;

    /// <summary>
    /// Class LicParam.
    /// </summary>
    public class LicParam {
        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>The key.</value>
        [XmlAttribute("name")]
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        [XmlText]
        public string Value { get; set; }
    }
}

namespace Cyverex.ServiceManager.Licensing.License
{
    using System.Xml.Serialization;

    /// <summary>
    /// Represents a data structure of a license.
    /// </summary>
    public class LicenseData
    {
        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        public string? Product { get; set; }

        /// <summary>
        /// Gets or sets the product version.
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// Gets or sets the license type.
        /// </summary>
        public LicenseType LicType { get; set; }

        /// <summary>
        /// Gets or sets license expiration date.
        /// </summary>
        public string? Expiration { get; set; }

        /// <summary>
        /// Gets or sets the maximum allowed user count.
        /// </summary>
        public int UsersCount { get; set; }

        /// <summary>
        /// Gets or sets the maximim allowed non-hybrid user count.
        /// </summary>
        public int NonHybridUsersCount { get; set; }

        /// <summary>
        /// Gets or sets date when license was issued.
        /// </summary>
        public string? IssuedOn { get; set; }

        /// <summary>
        /// Gets or sets email address of the recepient of a license.
        /// </summary>
        public string? IssuedTo { get; set; }

        /// <summary>
        /// Gets or sets design mode.
        /// </summary>
        public int DesignMode { get; set; }

        /// <summary>
        /// Gets or sets key parts.
        /// </summary>
        public byte[]? Key { get; set; }

        /// <summary>
        /// Gets ot sets a trial hash.
        /// </summary>
        public byte[]? TrialHash { get; set; }

        /// <summary>
        /// Gets or sets additional parameters.
        /// </summary>
        [XmlArray("Additional")]
        [XmlArrayItem("Data")]
        public LicParam[]? Params;
    }
}

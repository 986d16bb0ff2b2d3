namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// Represents subscription metadata.
    /// </summary>
    public class LicenseMeta
    {
        /// <summary>
        /// Gets or sets full metadata.
        /// </summary>
        public string? Full { get; set; }

        /// <summary>
        /// Gets or sets short metadata.
        /// </summary>
        public string? Short { get; set; }

        /// <summary>
        /// Gets or sets a license key.
        /// </summary>
        public string? Key { get; set; }
    }
}

namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// Represents contacts details for a subscription.
    /// </summary>
    public class LicenseContacts
    {
        /// <summary>
        /// Gets or sets email address.
        /// </summary>
        public string? Email { get; set; }

        /// <summary>
        /// Gets or sets company name.
        /// </summary>
        public string? Company { get; set; }
    }
}

namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// Represents values for lead source property.
    /// </summary>
    public class LeadSource
    {
        /// <summary>
        /// Represents a value used for trial.
        /// </summary>
        public const string Trial = "TRIAL-GUARD";

        /// <summary>
        /// Represents a value used for freeware.
        /// </summary>
        public const string Freeware = "FREE-GUARD";

        /// <summary>
        /// Represents a value used for a license key.
        /// </summary>
        public const string LicenseKey = "LICENSE-KEY";
    }
}

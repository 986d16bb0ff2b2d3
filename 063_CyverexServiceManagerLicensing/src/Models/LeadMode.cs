namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// Represents values for lead mode property.
    /// </summary>
    public class LeadMode
    {
        /// <summary>
        /// Represents value of installer only.
        /// </summary>
        public const string Install = nameof(Install);

        /// <summary>
        /// Represents value of installer or user supplied key.
        /// </summary>
        public const string InstallKey = nameof(InstallKey);
    }
}

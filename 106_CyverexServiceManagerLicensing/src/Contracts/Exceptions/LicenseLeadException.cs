namespace Cyverex.ServiceManager.Licensing.Contracts.Exceptions
{
    /// <summary>
    /// Trial or freeware lead change/activation fails.
    /// </summary>
    public class LicenseLeadException : LicenseException
    {
        /// <summary>
        /// Maps to HTTP 400 Bad Request through the single-argument base constructor.
        /// </summary>
        public LicenseLeadException(string message) : base(message) { }
    }
}

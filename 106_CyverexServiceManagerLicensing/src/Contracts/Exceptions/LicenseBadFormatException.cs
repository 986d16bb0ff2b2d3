using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Licensing.Contracts.Exceptions
{
    /// <summary>
    /// Invalid license file format.
    /// </summary>
    public class LicenseBadFormatException : LicenseException
    {
        /// <summary>
        /// Initializes <see cref="LicenseBadFormatException"/>.
        /// </summary>
        public LicenseBadFormatException() : base(Errors.License_FileMalformed) { }
    }
}

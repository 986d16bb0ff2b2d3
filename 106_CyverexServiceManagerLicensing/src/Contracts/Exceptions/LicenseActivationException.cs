using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Licensing.Contracts.Exceptions
{
    /// <summary>
    /// License activation is not allowed.
    /// </summary>
    public class LicenseActivationException : LicenseException
    {
        /// <summary>
        /// Initializes <see cref="LicenseActivationException"/>.
        /// </summary>
        public LicenseActivationException() : base(Errors.License_RequestNotAllowed) { }
    }
}

using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Licensing.Contracts.Exceptions
{
    /// <summary>
    /// The feature is not available for current license. In this case the
    /// operation is forbidden as the license does not enable it.
    /// </summary>
    public class UnlicensedRequestException : LicenseException
    {
        /// <summary>
        /// Constructs <see cref="UnlicensedRequestException"/>.
        /// </summary>
        public UnlicensedRequestException() : base(Errors.License_RequestNotAllowed) { }
    }
}

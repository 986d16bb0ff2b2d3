using System.Net;
using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Licensing.Contracts.Exceptions
{
    /// <summary>
    /// The feature is not available for current license. In this case the
    /// operation is forbidden as the license does not enable it.
    /// </summary>
    public class FeatureNotLicensedException : LicenseException
    {
        /// <summary>
        /// Contructs <see cref="FeatureNotLicensedException"/>.
        /// </summary>
        public FeatureNotLicensedException() : base(HttpStatusCode.PaymentRequired, Errors.License_FeatureNotAvailable) { }
    }
}

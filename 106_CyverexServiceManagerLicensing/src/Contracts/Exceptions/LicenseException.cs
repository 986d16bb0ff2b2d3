using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System.Net;

namespace Cyverex.ServiceManager.Licensing.Contracts.Exceptions
{
    /// <summary>
    /// Licensing related exceptions.
    /// </summary>
    public class LicenseException : StatusCodeException
    {
        /// <summary>
        /// Constructs <see cref="LicenseException"/>.
        /// </summary>
        /// <param name="message">Exception details</param>
        public LicenseException(string message) : base(HttpStatusCode.BadRequest, message) { }
        /// <summary>
        /// Constructs <see cref="LicenseException"/>.
        /// </summary>
        /// <param name="code">HTTP status code.</param>
        /// <param name="message">Exception details.</param>
        public LicenseException(HttpStatusCode code, string message) : base(code, message) { }
    }
}

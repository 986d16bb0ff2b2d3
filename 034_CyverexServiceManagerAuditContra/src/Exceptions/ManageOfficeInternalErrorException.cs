/*
 * Marks server-side failures of management calls as a ManageOfficeException subtype, passing all
 * three values through unchanged.
 */
using System.Net;

namespace Cyverex.ServiceManager.Audit.Contracts.Exceptions
{
    // 500, 502, 503
    public class ManageOfficeInternalErrorException : ManageOfficeException
    {
        public ManageOfficeInternalErrorException(HttpStatusCode statusCode, string nativeCode, string message) : base(statusCode, nativeCode, message)
        {
        }
    }
}

/*
 * Signals a permission failure when reading a feed, passing status, native code and message
 * unchanged to ManageOfficeException.
 */
using System.Net;

namespace Cyverex.ServiceManager.Audit.Contracts.Exceptions
{
    public class FeedReadPermissionException : ManageOfficeException
    {
        public FeedReadPermissionException(HttpStatusCode statusCode, string nativeCode, string message) : base(statusCode, nativeCode, message)
        {
        }
    }
}

/*
 * Reports a bad request when a request type is not supported at a path; the type and the path
 * rendered with ToString(true) are formatted into one message.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class RequestNotSupportedException : BadRequestException
    {
        public RequestNotSupportedException(RequestType type, IRequestPath requestPath) 
            : base(string.Format(Errors.Provider_RequestNotSupported, type, requestPath.ToString(true)))
        {
        }
    }
}

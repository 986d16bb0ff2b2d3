/*
 * Signals a not-found error for a path that cannot be resolved, built either from a raw path
 * string or from a request path rendered with ToString(true).
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class InvalidEntityPathException : NotFoundException
    {
        public InvalidEntityPathException(string objectPath) 
            : base(Errors.Common_InvalidPath, objectPath)
        {
        }

        public InvalidEntityPathException(IRequestPath requestPath)
            : base(Errors.Common_InvalidPath, requestPath.ToString(true))
        {
        }
    }
}

/*
 * Rejects a request as not allowed, formatting its path (rendered with ToString(true)) into the
 * message before passing it to the NotAllowedException base.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class RequestNotAllowedException : NotAllowedException
    {
        public RequestNotAllowedException(IRequestPath requestPath) 
            : base(string.Format(Errors.Provider_RequestNotAllowed, requestPath.ToString(true)))
        {
        }
    }
}

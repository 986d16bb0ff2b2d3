/*
 * Signals that no provider serves a request path; the path, rendered with ToString(true), is
 * handed to the base together with the resource message.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class ProviderNotFoundException : NotFoundException
    {
        public ProviderNotFoundException(IRequestPath requestPath) 
            : base(Errors.Provider_NotFound, requestPath.ToString(true))
        {
        }
    }
}

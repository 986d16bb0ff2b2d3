/*
 * Reports a missing object in one of two ways: by request path, passed to the base beside the
 * resource message, or by type and id, formatted here into one message string.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class ObjectNotFoundException : NotFoundException
    {
        public ObjectNotFoundException(IRequestPath requestPath)
            : base(Errors.Provider_ObjectNotFound, requestPath.ToString(true))
        {
        }
        public ObjectNotFoundException(string objectType, string objectId) : 
            base(string.Format(Errors.Provider_ObjectOfTypeNotFound, objectType, objectId))
        {
        }
    }
}

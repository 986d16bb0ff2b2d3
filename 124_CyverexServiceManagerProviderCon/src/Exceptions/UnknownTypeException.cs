/*
 * Raises a not-found error for an unknown type name, handed to the base with the resource message.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class UnknownTypeException : NotFoundException
    {
        public UnknownTypeException(string type) : base(Errors.Provider_UnknownType, type)
        {
        }
    }
}

/*
 * Raises a not-found error for a missing property, passing the property name to the base as a
 * message argument.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class MissingPropertyException : NotFoundException
    {
        public MissingPropertyException(string property) : base(Errors.Provider_MissingProperty, property)
        {
        }
    }
}

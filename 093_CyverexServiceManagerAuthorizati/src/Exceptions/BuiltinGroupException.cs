/*
 * Exception for a prohibited built-in group. It derives from NotFoundException and takes its
 * message from the Authority_BuiltinGroupProhibited resource.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Authorization.Contracts.Exceptions
{
    public class BuiltinGroupException : NotFoundException
    {
        public BuiltinGroupException() : base(Errors.Authority_BuiltinGroupProhibited)
        {

        }
    }
}

/*
 * Turns a given exception into a conflict error that carries only its message. The exception
 * itself is not kept as the inner cause.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

public class PrincipalExistsException : ConflictException
{
    public PrincipalExistsException(Exception inner)
        : base(inner.Message)
    {
    }
}

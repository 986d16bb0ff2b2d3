/*
 * Wraps a given exception as a not-implemented status error. It reuses the exception's message and
 * keeps the exception as the inner cause.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

public class OnlineIndexOperationNotSupportedException : NotImplementedStatusException
{
    public OnlineIndexOperationNotSupportedException(Exception ex)
        : base(ex.Message, ex)
    {
    }
}

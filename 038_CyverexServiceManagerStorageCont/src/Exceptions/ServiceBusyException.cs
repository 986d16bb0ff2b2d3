/*
 * Wraps a given exception as a bad-request error with the same message and inner cause.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

public class ServiceBusyException : BadRequestException
{
    public ServiceBusyException(Exception ex)
        : base(ex.Message, ex)
    {
    }
}

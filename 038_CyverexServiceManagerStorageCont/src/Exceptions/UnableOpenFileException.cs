/*
 * Wraps a given exception in a bad-request error that reuses its message and keeps the exception
 * inside.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

public class UnableOpenFileException : BadRequestException
{
    public UnableOpenFileException(Exception ex)
        : base(ex.Message, ex)
    {
    }
}

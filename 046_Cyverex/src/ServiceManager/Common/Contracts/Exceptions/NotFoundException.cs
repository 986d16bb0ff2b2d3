using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 404.
/// </summary>
public class NotFoundException : StatusCodeException
{
    public NotFoundException() : base(HttpStatusCode.NotFound)
    {
    }

    public NotFoundException(string message) : base(HttpStatusCode.NotFound, message)
    {
    }

    public NotFoundException(string message, ExceptionSource source) : base(HttpStatusCode.NotFound, message, source)
    {
    }

    public NotFoundException(string message, Exception innerException) : base(HttpStatusCode.NotFound,
        message,
        innerException)
    {
    }

    public NotFoundException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.NotFound,
        message,
        source,
        innerException)
    {
    }

    public NotFoundException(string messageTemplate, params object[] args) : base(HttpStatusCode.NotFound, messageTemplate, args)
    {
    }
}

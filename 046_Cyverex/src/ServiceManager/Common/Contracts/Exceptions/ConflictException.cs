using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 409.
/// </summary>
public class ConflictException : StatusCodeException
{
    public ConflictException() : base(HttpStatusCode.Conflict)
    {
    }

    public ConflictException(string message) : base(HttpStatusCode.Conflict, message)
    {
    }

    public ConflictException(string messageTemplate, params object[] args) : base(HttpStatusCode.Conflict, messageTemplate, args)
    {
    }

    public ConflictException(string message, ExceptionSource source) : base(HttpStatusCode.Conflict, message, source)
    {
    }

    public ConflictException(string message, Exception innerException) : base(HttpStatusCode.Conflict,
        message,
        innerException)
    {
    }

    public ConflictException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.Conflict,
        message,
        source,
        innerException)
    {
    }
}

using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 403.
/// </summary>
public class ForbiddenException : StatusCodeException
{
    public ForbiddenException() : base(HttpStatusCode.Forbidden)
    {
    }

    public ForbiddenException(string message) : base(HttpStatusCode.Forbidden, message)
    {
    }

    public ForbiddenException(string messageTemplate, params object[] args) : base(HttpStatusCode.Forbidden, messageTemplate, args)
    {
    }

    public ForbiddenException(string message, ExceptionSource source) : base(HttpStatusCode.Forbidden, message, source)
    {
    }

    public ForbiddenException(string message, Exception innerException) : base(HttpStatusCode.Forbidden,
        message,
        innerException)
    {
    }

    public ForbiddenException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.Forbidden,
        message,
        source,
        innerException)
    {
    }
}

using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 503.
/// </summary>
public class UnavailableException : StatusCodeException
{
    public UnavailableException() : base(HttpStatusCode.ServiceUnavailable)
    {
    }

    public UnavailableException(string message) : base(HttpStatusCode.ServiceUnavailable, message)
    {
    }

    public UnavailableException(string message, ExceptionSource source) : base(HttpStatusCode.ServiceUnavailable, message, source)
    {
    }

    public UnavailableException(string message, Exception innerException) : base(HttpStatusCode.ServiceUnavailable,
        message,
        innerException)
    {
    }

    public UnavailableException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.ServiceUnavailable,
        message,
        source,
        innerException)
    {
    }

    public UnavailableException(string messageTemplate, params object[] args) : base(HttpStatusCode.ServiceUnavailable, messageTemplate, args)
    {
    }
}

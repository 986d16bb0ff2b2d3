using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 408.
/// </summary>
public class RequestTimeoutException : StatusCodeException
{
    public RequestTimeoutException() : base(HttpStatusCode.RequestTimeout)
    {
    }

    public RequestTimeoutException(string message) : base(HttpStatusCode.RequestTimeout, message)
    {
    }

    public RequestTimeoutException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.RequestTimeout,
        message,
        source,
        innerException)
    {
    }
}

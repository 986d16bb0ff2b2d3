using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 429.
/// </summary>
public class TooManyRequestsException : StatusCodeException
{
    public TooManyRequestsException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.TooManyRequests,
        message,
        source,
        innerException)
    {
    }
}

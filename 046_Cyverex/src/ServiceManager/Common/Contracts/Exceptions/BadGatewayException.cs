using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 502.
/// </summary>
public class BadGatewayException : StatusCodeException
{
    public BadGatewayException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.BadGateway,
        message,
        source,
        innerException)
    {
    }
}

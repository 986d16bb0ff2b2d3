using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 504.
/// </summary>
public class GatewayTimeoutException : StatusCodeException
{
    public GatewayTimeoutException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.GatewayTimeout,
        message,
        source,
        innerException)
    {
    }
}

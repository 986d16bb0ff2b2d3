using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 501.
/// </summary>
public class NotImplementedStatusException : StatusCodeException
{
    public NotImplementedStatusException() : base(HttpStatusCode.NotImplemented)
    {
    }

    public NotImplementedStatusException(string message) : base(HttpStatusCode.NotImplemented, message)
    {
    }

    public NotImplementedStatusException(string message, Exception innerException) : base(HttpStatusCode.NotImplemented,
        message,
        innerException)
    {
    }
}

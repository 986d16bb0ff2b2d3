using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 405: the operation is not allowed on the target.
/// </summary>
public class NotAllowedException : StatusCodeException
{
    public NotAllowedException() : base(HttpStatusCode.MethodNotAllowed)
    {
    }

    public NotAllowedException(string message) : base(HttpStatusCode.MethodNotAllowed, message)
    {
    }

    public NotAllowedException(string messageTemplate, params object[] args) : base(HttpStatusCode.MethodNotAllowed, messageTemplate, args)
    {
    }

    public NotAllowedException(string message, ExceptionSource source) : base(HttpStatusCode.MethodNotAllowed, message, source)
    {
    }

    public NotAllowedException(string message, Exception innerException) : base(HttpStatusCode.MethodNotAllowed,
        message,
        innerException)
    {
    }

    public NotAllowedException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.MethodNotAllowed,
        message,
        source,
        innerException)
    {
    }
}

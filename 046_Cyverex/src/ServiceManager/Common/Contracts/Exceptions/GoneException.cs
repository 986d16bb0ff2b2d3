using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 410.
/// </summary>
public class GoneException : StatusCodeException
{
    public GoneException() : base(HttpStatusCode.Gone)
    {
    }

    public GoneException(string message) : base(HttpStatusCode.Gone, message)
    {
    }

    public GoneException(string message, Exception innerException) : base(HttpStatusCode.Gone,
        message,
        innerException)
    {
    }

    public GoneException(string messageTemplate, params object[] args) : base(HttpStatusCode.Gone, messageTemplate, args)
    {
    }
}

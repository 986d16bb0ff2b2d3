using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 403: the target object is disabled.
/// </summary>
public class ObjectDisabledException : StatusCodeException
{
    public ObjectDisabledException(string message) : base(HttpStatusCode.Forbidden, message)
    {
    }
}

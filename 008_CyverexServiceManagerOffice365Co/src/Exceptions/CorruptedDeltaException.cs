/*
 * Graph error for a corrupted delta, always reported with status 400, whether built from a service
 * exception or a plain message.
 */
using System.Net;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class CorruptedDeltaException : MsGraphException
{
    public CorruptedDeltaException(ServiceException serviceException)
        : base(HttpStatusCode.BadRequest, serviceException)
    {
    }

    public CorruptedDeltaException(string message)
        : base(HttpStatusCode.BadRequest, message)
    {
    }
}

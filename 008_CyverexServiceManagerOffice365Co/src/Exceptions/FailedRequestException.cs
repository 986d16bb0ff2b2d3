/*
 * Graph error for a failed request, always reported with status 400, whether built from a service
 * exception or a message.
 */
using System.Net;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class FailedRequestException : MsGraphException
{
    public FailedRequestException(ServiceException serviceException)
        : base(HttpStatusCode.BadRequest, serviceException)
    {
    }

    public FailedRequestException(string message)
        : base(HttpStatusCode.BadRequest, message)
    {
    }
}

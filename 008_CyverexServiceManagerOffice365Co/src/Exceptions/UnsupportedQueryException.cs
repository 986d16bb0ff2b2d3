/*
 * Graph error with status 501 Not Implemented for a query the service does not support, built from
 * a service exception or a message.
 */
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class UnsupportedQueryException : MsGraphException
{
    public UnsupportedQueryException(ServiceException serviceException)
        : base(HttpStatusCode.NotImplemented, serviceException)
    {
    }

    public UnsupportedQueryException(string message) : base(HttpStatusCode.NotImplemented, message)
    {
    }
}

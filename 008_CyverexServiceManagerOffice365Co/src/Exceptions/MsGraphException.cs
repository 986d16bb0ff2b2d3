/*
 * Base error for Microsoft Graph failures, tagged with the Graph source; it wraps a
 * ServiceException or a plain status and message, and keeps the service's error code as
 * NativeCode. Details reports that native code when it is present and otherwise the status code
 * text. Messages taken from a ServiceException come from GetMessage, which joins the error message
 * with its inner message.
 */
using System;
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.Graph;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class MsGraphException : StatusCodeException
{
    public MsGraphException(ServiceException serviceException)
        : base(serviceException.StatusCode, serviceException.GetMessage(), ExceptionSource.Graph, serviceException)
    {
        NativeCode = serviceException.Error?.Code;
    }

    /// <summary>
    /// Uses the given status instead of the service exception's own, and does not attach the
    /// service exception as the inner exception.
    /// </summary>
    public MsGraphException(HttpStatusCode code, ServiceException serviceException)
        : base(code, serviceException.GetMessage(), ExceptionSource.Graph)
    {
        NativeCode = serviceException.Error?.Code;
    }

    /// <summary>
    /// When they are not null, the message and code in details win over those of the service
    /// exception; no inner exception is attached.
    /// </summary>
    public MsGraphException(ServiceException serviceException, ErrorDetails details)
        : base(serviceException.StatusCode, details?.Message ?? serviceException.GetMessage(), ExceptionSource.Graph)
    {
        NativeCode = details?.Code ?? serviceException.Error?.Code;
    }

    public MsGraphException(ServiceException serviceException, string message)
        : base(serviceException.StatusCode, message, ExceptionSource.Graph, serviceException)
    {
        NativeCode = serviceException.Error?.Code;
    }

    public MsGraphException(HttpStatusCode code, string message)
        : base(code, message, ExceptionSource.Graph)
    { }

    public MsGraphException(HttpStatusCode code, string message, ServiceException inner)
        : base(code, message, ExceptionSource.Graph, inner)
    { }

    public string NativeCode { get; set; }

    public override ErrorDetails Details
    {
        get
        {
            return new ErrorDetails
            {
                Message = Message,
                Code = String.IsNullOrEmpty(NativeCode) ? StatusCode.ToString() : NativeCode,
                Source = SourceType
            };
        }
    }
}

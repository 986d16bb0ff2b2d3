/*
 * Not-found error from Graph that keeps the service error code as NativeCode and prefers the Graph
 * error message over the exception's own. Details reports the native code, or the status code text
 * when it is null or empty, and sets no source.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class MsGraphNotFoundException : NotFoundException
{ 
    public MsGraphNotFoundException(ServiceException serviceException, ExceptionSource source)
        : base(serviceException.Error?.Message ?? serviceException.Message, source, serviceException)
    {
        NativeCode = serviceException.Error?.Code;
    }

    public MsGraphNotFoundException(string message, ServiceException serviceException, ExceptionSource source)
        : base(message, source, serviceException)
    {
        NativeCode = serviceException.Error?.Code;
    }

    /// <summary>
    /// Builds the error from a Graph Error object alone, with no source and no inner exception.
    /// </summary>
    public MsGraphNotFoundException(Error error)
        : base(error.Message)
    {
        NativeCode = error?.Code;
    }

    public string NativeCode { get; set; }

    public override ErrorDetails Details
    {
        get 
        {
            return new ErrorDetails
            {
                Message = Message,
                Code = String.IsNullOrEmpty(NativeCode) ? StatusCode.ToString() : NativeCode
            };
        }
    }
}

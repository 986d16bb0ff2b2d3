/*
 * Conflict error for a reference that already exists, using the Graph error message when there is
 * one and the exception's own otherwise. NativeCode holds the Graph error code; Details reports
 * it, or the status code text when it is null or empty.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class ReferenceExistsException : ConflictException
{ 
    public ReferenceExistsException(ServiceException serviceException, ExceptionSource source)
        : base(serviceException.Error?.Message ?? serviceException.Message, source, serviceException)
    {
        NativeCode = serviceException.Error?.Code;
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

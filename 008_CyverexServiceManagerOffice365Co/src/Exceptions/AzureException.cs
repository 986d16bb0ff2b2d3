/*
 * Status-code error tagged with the Azure source that can carry Azure's own error code, which then
 * replaces the status code in the reported details.
 */
using System;
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Contracts.Exceptions;

public class AzureException : StatusCodeException
{
    public AzureException(HttpStatusCode code, string message, string errorCode, Exception inner)
        : base(code, message, ExceptionSource.Azure, inner)
    {
        // Kept apart from the status code so that Details can report the service's own code.
        NativeCode = errorCode;
    }

    /// <summary>
    /// No native code is set here, so Details falls back to the status code text; inner.Message is
    /// read, so inner must not be null.
    /// </summary>
    public AzureException(HttpStatusCode code, Exception inner)
        : base(code, inner.Message, ExceptionSource.Azure, inner)
    {
    }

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

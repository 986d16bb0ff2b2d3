/*
 * Turns a Graph ServiceException or a bare HTTP status into an EXO status code exception, mapping
 * a default zero status to BadRequest; NativeCode feeds the code reported in Details.
 */
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ExchangeGraphException : StatusCodeException
    {
        public ExchangeGraphException(string message, ServiceException serviceException) : base(
            serviceException.StatusCode == default ? HttpStatusCode.BadRequest : serviceException.StatusCode, message,
            ExceptionSource.EXO, serviceException)
        {
            // The null-conditional leaves NativeCode null when the service exception has no Error,
            // so Details fall back to the status code text.
            NativeCode = serviceException.Error?.Code;
        }

        public ExchangeGraphException(string message, HttpStatusCode code) : base(
            code == default ? HttpStatusCode.BadRequest : code, message, ExceptionSource.EXO)
        {
            // NativeCode takes the name of the code as passed, so a default 0 becomes "0" while
            // StatusCode is BadRequest.
            NativeCode = code.ToString();
        }

        public string NativeCode { get; set; }

        public override ErrorDetails Details => new ErrorDetails
        {
            Message = Message,
            Code = string.IsNullOrEmpty(NativeCode) ? StatusCode.ToString() : NativeCode,
            Source = SourceType
        };
    }
}

/*
 * Wraps a Graph ServiceException for an overloaded controller, keeping its HTTP status but using
 * BadRequest when that status is the enum default of zero.
 */
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ExchangeControllerOverloadedException : StatusCodeException
    {
        public ExchangeControllerOverloadedException(string message, ServiceException nativeException) : base(
            nativeException.StatusCode == default ? HttpStatusCode.BadRequest : nativeException.StatusCode, message,
            ExceptionSource.EXO, nativeException)
        {
        }
    }
}

/*
 * Wraps a Graph ServiceException from a failed cmdlet as an EXO status code exception whose status
 * is always BadRequest.
 */
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ExchangeCmdletFailedException : StatusCodeException
    {
        public ExchangeCmdletFailedException(string message, ServiceException nativeException) : base(
            HttpStatusCode.BadRequest, message, ExceptionSource.EXO, nativeException)
        {
        }
    }
}

/*
 * Bad request exception passing a caller-supplied message and the native exception straight to the
 * base.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ExchangeMissingProxyException : BadRequestException
    {
        public ExchangeMissingProxyException(string message, Exception nativeException) : base(message, nativeException)
        {
        }
    }
}

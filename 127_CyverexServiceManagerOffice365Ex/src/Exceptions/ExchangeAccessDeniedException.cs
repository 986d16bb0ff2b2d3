/*
 * Forbidden exception for denied Exchange operations; each constructor passes ExceptionSource.EXO
 * to the base, and when no message is given the native exception's Message is read, so it must not
 * be null. An optional native code is kept for Details.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ExchangeAccessDeniedException : ForbiddenException
    {
        public ExchangeAccessDeniedException(Exception nativeException) :
            base(nativeException.Message, ExceptionSource.EXO, nativeException)
        {
        }

        public ExchangeAccessDeniedException(string message, Exception nativeException) :
            base(message, ExceptionSource.EXO, nativeException)
        {
        }

        public ExchangeAccessDeniedException(string nativeCode, string message, Exception nativeException) :
            base(message, ExceptionSource.EXO, nativeException)
        {
            NativeCode = nativeCode;
        }

        public string NativeCode { get; set; }

        /// <summary>
        /// Besides message and code, Details reports SourceType as Source; the code is NativeCode
        /// unless that is null or empty.
        /// </summary>
        public override ErrorDetails Details => new ErrorDetails
        {
            Message = Message,
            Code = string.IsNullOrEmpty(NativeCode) ? StatusCode.ToString() : NativeCode,
            Source = SourceType
        };
    }
}

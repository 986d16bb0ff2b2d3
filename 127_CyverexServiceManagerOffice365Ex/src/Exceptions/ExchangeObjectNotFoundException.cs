/*
 * Not found exception for Exchange objects, built from the native exception's message or an
 * explicit one, with an optional native code. Details report that code, or the status code text
 * when it is null or empty, and the initializer sets no Source.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ExchangeObjectNotFoundException : NotFoundException
    {
        public ExchangeObjectNotFoundException(Exception nativeException) : base(nativeException.Message,
            nativeException)
        {
        }

        public ExchangeObjectNotFoundException(string message, Exception nativeException) : base(message,
            nativeException)
        {
        }

        public ExchangeObjectNotFoundException(string nativeCode, string message, Exception nativeException) :
            base(message, nativeException)
        {
            NativeCode = nativeCode;
        }

        public string NativeCode { get; set; }

        public override ErrorDetails Details => new ErrorDetails
        {
            Message = Message,
            Code = string.IsNullOrEmpty(NativeCode) ? StatusCode.ToString() : NativeCode
        };
    }
}

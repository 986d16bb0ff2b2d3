/*
 * Conflict exception for an archive that is already enabled, wrapping the native exception and
 * optionally carrying a native error code; the one-argument constructor reads the native
 * exception's Message, so that exception must not be null.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ArchiveAlreadyEnabledException : ConflictException
    {
        public ArchiveAlreadyEnabledException(Exception nativeException) :
            base(nativeException.Message, nativeException)
        {
        }

        public ArchiveAlreadyEnabledException(string message, Exception nativeException) :
            base(message, nativeException)
        {
        }

        public ArchiveAlreadyEnabledException(string nativeCode, string message, Exception nativeException) :
            base(message, nativeException)
        {
            NativeCode = nativeCode;
        }

        public string NativeCode { get; set; }

        /// <summary>
        /// Code falls back to StatusCode.ToString() when NativeCode is null or empty, as it is
        /// after either of the first two constructors.
        /// </summary>
        public override ErrorDetails Details => new ErrorDetails
        {
            Message = Message,
            Code = string.IsNullOrEmpty(NativeCode) ? StatusCode.ToString() : NativeCode
        };
    }
}

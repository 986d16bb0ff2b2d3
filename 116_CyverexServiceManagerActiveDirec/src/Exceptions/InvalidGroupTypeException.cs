/*
 * Reports an invalid group type as a BadRequestException that carries ErrorDetails; both
 * constructors store the given details, which NativeCode and Details then return.
 */
using System;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    /// <summary>
    /// Invalid Group Type Exception.
    /// </summary>
    public class InvalidGroupTypeException : Common.Contracts.Exceptions.BadRequestException
    {
        /// <summary>
        /// Message prefers details.Message and falls back to the native exception's message, while
        /// the native exception becomes the inner exception.
        /// </summary>
        public InvalidGroupTypeException(System.Exception nativeException, ErrorDetails errorDetails) : base(errorDetails.Message ?? nativeException.Message, nativeException)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Without a native exception, a null details.Message falls back to details.Code.
        /// </summary>
        public InvalidGroupTypeException(ErrorDetails errorDetails) : base(errorDetails.Message ?? errorDetails.Code)
        {
            this.errorDetails = errorDetails;
        }

        private readonly ErrorDetails? errorDetails;

        /// <summary>
        /// Gets error code.
        /// </summary>
        public string? NativeCode => errorDetails?.Code;

        /// <summary>
        /// Gets a <see cref="ErrorDetails"/> instance, see http://odata.github.io/RESTier/api/v1/Microsoft.Restier.Core.Submit.ErrorDetails.html.
        /// </summary>
        public override ErrorDetails Details => errorDetails!;
    }
}

/*
 * Reports that a directory object already exists, as a ConflictException that carries
 * ErrorDetails; both constructors store the given details, which NativeCode and Details then
 * return.
 */
using System;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    /// <summary>
    /// Directory Object Exists.
    /// </summary>
    public class DirectoryObjectExistsException : Common.Contracts.Exceptions.ConflictException
    {
        /// <summary>
        /// Message and inner exception come from the native exception, while the details are kept
        /// apart and may hold a different message.
        /// </summary>
        public DirectoryObjectExistsException(System.Exception nativeException, ErrorDetails errorDetails) : base(nativeException.Message, nativeException)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Message is details.Message, or details.Code when Message is null.
        /// </summary>
        public DirectoryObjectExistsException(ErrorDetails errorDetails) : base(errorDetails.Message ?? errorDetails.Code)
        {
            this.errorDetails = errorDetails;
        }

        private readonly ErrorDetails? errorDetails;

        /// <summary>
        /// Gets error code of errorDescription.
        /// </summary>
        public string? NativeCode => errorDetails?.Code;

        /// <summary>
        /// Gets a <see cref="ErrorDetails"/> instance, see http://odata.github.io/RESTier/api/v1/Microsoft.Restier.Core.Submit.ErrorDetails.html.
        /// </summary>
        public override ErrorDetails Details => errorDetails!;
    }
}

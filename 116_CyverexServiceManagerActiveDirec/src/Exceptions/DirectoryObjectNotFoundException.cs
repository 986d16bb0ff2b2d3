/*
 * Reports a missing directory object as a NotFoundException that carries ErrorDetails; both
 * constructors store details, which NativeCode and Details then return.
 */
using System;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    /// <summary>
    /// Object Not Found.
    /// </summary>
    public class DirectoryObjectNotFoundException : Common.Contracts.Exceptions.NotFoundException
    {
        /// <summary>
        /// Message is the fixed resource text, not the native message; the native exception is kept
        /// as the inner exception.
        /// </summary>
        public DirectoryObjectNotFoundException(System.Exception nativeException, ErrorDetails errorDetails) : base(Errors.AD_CannotAccessObject, nativeException)
        {
            // Passes this exception's Message, already set by the base constructor before this
            // body runs, to ReplaceMessage and stores the result as the details.
            this.errorDetails = errorDetails.ReplaceMessage(Message);
        }

        /// <summary>
        /// Message is details.Message, or details.Code when Message is null.
        /// </summary>
        public DirectoryObjectNotFoundException(ErrorDetails errorDetails) : base(errorDetails.Message ?? errorDetails.Code)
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

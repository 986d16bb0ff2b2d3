using System;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    /// <summary>
    /// Class violation exception.
    /// </summary>
    public class ClassViolationException : Common.Contracts.Exceptions.BadRequestException
    {
        /// <summary>
        /// The text comes from the inner exception, but Details reports the given error details.
        /// </summary>
        public ClassViolationException(System.Exception inner, ErrorDetails errorDetails) : base(inner.Message, inner)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Always set by the only constructor; the fallback to base details covers a null argument.
        /// </summary>
        private readonly ErrorDetails? errorDetails;

        /// <summary>
        /// Gets error code.
        /// </summary>
        public string? NativeCode => errorDetails?.Code;

        /// <summary>
        /// Gets a <see cref="ErrorDetails"/> instance, see http://odata.github.io/RESTier/api/v1/Microsoft.Restier.Core.Submit.ErrorDetails.html.
        /// </summary>
        public override ErrorDetails Details => errorDetails ?? base.Details;
    }
}

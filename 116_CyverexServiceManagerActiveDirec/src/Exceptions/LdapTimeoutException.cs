using System;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    /// <summary>
    /// Operation could not be completed exception.
    /// </summary>
    public class LdapTimeoutException : Common.Contracts.Exceptions.RequestTimeoutException
    {
        /// <summary>
        /// Tags the source as AD so the timeout can be told apart from other request timeouts.
        /// </summary>
        public LdapTimeoutException(System.Exception inner, ErrorDetails errorDetails) : base(inner.Message, Common.Contracts.Exceptions.ExceptionSource.AD, inner)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Details falls back to the base details when null is passed.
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

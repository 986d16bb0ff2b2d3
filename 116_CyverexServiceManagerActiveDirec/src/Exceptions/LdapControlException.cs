using System;
using System.Collections.Generic;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    /// <summary>
    /// Invalid control condition.
    /// </summary>
    public class LdapControlException : Common.Contracts.Exceptions.BadRequestException
    {
        /// <summary>
        /// InvalidControls holds the control identifiers the directory rejected; it is stored
        /// exactly as passed.
        /// </summary>
        public LdapControlException(System.Exception inner, ErrorDetails errorDetails, IEnumerable<string> invalidControls) : base(inner.Message, inner)
        {
            this.errorDetails = errorDetails;
            // Not copied, so a lazy sequence is enumerated each time a caller reads it.
            InvalidControls = invalidControls;
        }

        /// <summary>
        /// Set only by the constructor; Details falls back to the base details when null is passed.
        /// </summary>
        private readonly ErrorDetails? errorDetails;

        /// <summary>
        /// Gets error code.
        /// </summary>
        public string? NativeCode => errorDetails?.Code;

        /// <summary>
        /// Gets list of the invalid controls..
        /// </summary>
        public IEnumerable<string> InvalidControls { get; }

        /// <summary>
        /// Gets a <see cref="ErrorDetails"/> instance, see http://odata.github.io/RESTier/api/v1/Microsoft.Restier.Core.Submit.ErrorDetails.html.
        /// </summary>
        public override ErrorDetails Details => errorDetails ?? base.Details;
    }
}

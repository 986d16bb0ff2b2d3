using System;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    /// <summary>
    /// LDAP server error.
    /// </summary>
    public class LdapServerUnavailableException : Common.Contracts.Exceptions.GoneException
    {
        /// <summary>
        /// Base type is GoneException, so an unreachable LDAP server is reported with that status
        /// rather than as unavailable.
        /// </summary>
        public LdapServerUnavailableException(System.Exception inner, ErrorDetails errorDetails) : base(inner.Message, inner)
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

using System;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    /// <summary>
    /// Member Not Found in the group.
    /// </summary>
    public class MemberNotFoundException : Common.Contracts.Exceptions.NotFoundException
    {
        /// <summary>
        /// The details message wins over the native message when present.
        /// </summary>
        public MemberNotFoundException(System.Exception nativeException, ErrorDetails errorDetails) : base(errorDetails.Message ?? nativeException.Message, nativeException)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Falls back to the code when the details carry no message.
        /// </summary>
        public MemberNotFoundException(ErrorDetails errorDetails) : base(errorDetails.Message ?? errorDetails.Code)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Every constructor sets this, and Details relies on it not being null.
        /// </summary>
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

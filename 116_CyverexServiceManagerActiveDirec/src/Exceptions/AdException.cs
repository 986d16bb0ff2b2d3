using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    /// <summary>
    /// Generic AD exception.
    /// </summary>
    public class AdException : StatusCodeException
    {
        /// <summary>
        /// The message and inner exception come from the native error, while Details carries the
        /// given error details.
        /// </summary>
        public AdException(System.Exception nativeException, ErrorDetails errorDetails) : base(nativeException.Message, nativeException)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// With no native exception, the message falls back to the code when the details carry no
        /// message.
        /// </summary>
        public AdException(ErrorDetails errorDetails) : base(errorDetails.Message ?? errorDetails.Code)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Instantiate a new instance of <see cref="AdException"/>.
        /// </summary>
        /// <param name="nativeException">Native exception thrown.</param>
        public AdException(System.Exception nativeException) : base(nativeException.Message, nativeException) { }

        /// <summary>
        /// Null only when built from the single-exception constructor; Details then falls back to
        /// the base details.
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

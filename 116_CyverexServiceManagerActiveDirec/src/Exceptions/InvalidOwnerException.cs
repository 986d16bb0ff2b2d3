namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    using Cyverex.ServiceManager.Common.Contracts.Exceptions;
    using Cyverex.ServiceManager.Resources;

    /// <summary>
    /// Invalid owner exception, occurs when we try to change owner of an object.
    /// </summary>
    public class InvalidOwnerException : BadRequestException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="InvalidOwnerException"/>.
        /// </summary>
        public InvalidOwnerException() : base(Errors.AD_InvalidOwner) { }
    }
}

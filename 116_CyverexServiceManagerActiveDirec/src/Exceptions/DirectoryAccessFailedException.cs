namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    using Cyverex.ServiceManager.Common.Contracts.Exceptions;
    using Cyverex.ServiceManager.Resources;

    /// <summary>
    /// Exception thrown when the directory cannot be accessed.
    /// </summary>
    public class DirectoryAccessFailedException : UnavailableException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="DirectoryAccessFailedException"/>.
        /// </summary>
        /// <param name="domainName">Domain name.</param>
        /// <param name="inner">Original exception that inspired this exception.</param>
        public DirectoryAccessFailedException(string domainName, System.Exception inner) : base(string.Format(Errors.AD_UnableAccess, domainName, inner.Message), inner) { }
    }
}

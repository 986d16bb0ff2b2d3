using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Licensing.Contracts.Exceptions
{
    /// <summary>
    /// Trial or freeware lead activation fails.
    /// </summary>
    public class LicenseActivateLeadFailedException : LicenseLeadException
    {
        /// <summary>
        /// Constructs <see cref="LicenseActivateLeadFailedException"/>.
        /// </summary>
        public LicenseActivateLeadFailedException() : base(Errors.License_ActivateLeadFailed) { }
    }
}

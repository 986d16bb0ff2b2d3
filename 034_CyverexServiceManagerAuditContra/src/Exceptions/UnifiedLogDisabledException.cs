/*
 * Reports that the unified audit log is turned off, as an unavailable error whose message comes
 * from the Errors resource.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Audit.Contracts.Exceptions
{
    public class UnifiedLogDisabledException : UnavailableException
    {
        public UnifiedLogDisabledException() : base(Errors.Audit_UnifiedLogDisabled)
        {
        }
    }
}

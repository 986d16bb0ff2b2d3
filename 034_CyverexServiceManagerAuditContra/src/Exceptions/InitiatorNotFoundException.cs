using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Audit.Contracts.Exceptions
{
    /// <summary>
    /// Thrown when an initiator of an audit log cannot be matched to internal data
    /// </summary>
    public class InitiatorNotFoundException : NotFoundException
    {
        /// <summary>
        /// Uses the shared resource message, so no extra detail is passed.
        /// </summary>
        public InitiatorNotFoundException() : base(Errors.Audit_InitiatorNotFound)
        {

        }
    }
}

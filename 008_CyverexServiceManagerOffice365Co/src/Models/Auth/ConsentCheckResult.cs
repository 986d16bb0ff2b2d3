using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The consent state of the management application in a tenant, with the permissions it needs and those not
    /// granted yet.
    /// </summary>
    public class ConsentCheckResult
    {
        public consentState State { get; set; }

        public bool Readonly { get; set; }

        public appPermission[] RequiredPermissions { get; set; }

        public appPermission[] MissingPermissions { get; set; }
    }
}

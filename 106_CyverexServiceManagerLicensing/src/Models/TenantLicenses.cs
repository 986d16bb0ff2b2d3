using System.Collections.Generic;

namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// O365 licensing information for the tenant.
    /// </summary>
    public class TenantLicenses
    {
        /// <summary>
        /// Tenant ID.
        /// </summary>
        public string TenantId { get; set; }
        /// <summary>
        /// If the tenant is disabled.
        /// </summary>
        public bool TenantDisabled { get; set; }
        /// <summary>
        /// Individual license information.
        /// </summary>
        public IEnumerable<OfficeLicense> Licenses { get; set; }
    }
}

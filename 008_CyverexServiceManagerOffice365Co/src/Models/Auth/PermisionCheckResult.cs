using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// Whether a token for a resource carries one permission scope; CheckFailure tells why not.
    /// </summary>
    public class PermisionCheckResult
    {
        public string Resource { get; set; }

        public string Scope { get; set; }

        public Exception CheckFailure { get; set; }

        public bool Failed => CheckFailure != null;
    }
}

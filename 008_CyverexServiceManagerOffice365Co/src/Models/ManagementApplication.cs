using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The "ManagementApplication" configuration section: the application registered for tenant management, how
    /// its consent URL is built and the delegated permissions it asks for, by resource application id.
    /// </summary>
    public class ManagementApplication
    {
        public string AppId { get; set; }

        public string ConsentUriTemplate { get; set; }

        public Dictionary<string, string> ConsentUriParameters { get; set; }

        public Dictionary<string, string[]> RequiredScopePermissions { get; set; }

        public Dictionary<string, string[]> ReadonlyScopePermissions { get; set; }

        public Dictionary<string, string[]> SigninPermissions { get; set; }

        /// <summary>
        /// Sign-in error codes (AADSTS numbers) that mean multi-factor authentication is required.
        /// </summary>
        public int[] MfaErrorCodes { get; set; }
    }
}

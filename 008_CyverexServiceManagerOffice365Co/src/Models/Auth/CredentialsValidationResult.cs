using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The outcome of validating a tenant credential: every problem found as a message, and the user as Entra and
    /// Exchange Online see it.
    /// </summary>
    public class CredentialsValidationResult
    {
        public messageItem[] Messages { get; set; }

        public AuthenticatedAzureUser AzureUser { get; set; }

        public AuthenticatedExoUser ExoUser { get; set; }
    }
}

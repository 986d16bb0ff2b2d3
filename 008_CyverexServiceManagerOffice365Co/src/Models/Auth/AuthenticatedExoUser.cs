using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The signed-in user as checked against Exchange Online: its Entra roles and the failure of each Exchange
    /// probe (null when the probe succeeded).
    /// </summary>
    public class AuthenticatedExoUser : AuthenticatedAzureUser
    {
        public AuthenticatedExoUser()
        {
        }

        public AuthenticatedExoUser(AuthenticatedAzureUser azureUser)
        {
            Id = azureUser?.Id;
            Name = azureUser?.Name;
            Roles = azureUser?.Roles;
            Token = azureUser?.Token;
        }

        public Exception MailboxAccessFailure { get; set; }

        public Exception RecipientAccessFailure { get; set; }

        public Exception RecipientPermissionsAccessFailure { get; set; }

        public Exception AuditLogAccessFailure { get; set; }
    }
}

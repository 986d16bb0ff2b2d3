/*
 * Carries app and service principal identifiers plus a display name for an initiating application.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public class AppIdentity
    {
        public string AppId { get; set; }
        public string DisplayName { get; set; }
        public string ServicePrincipalId { get; set; }
        public string ServicePrincipalName { get; set; }
    }
}

/*
 * Lists of allowed and excluded actions and data actions for a role permission.
 */
namespace Cyverex.ServiceManager.Office365.Azure
{
    public class AzurePermission
    {
        public string[] actions { get; set; }
        public string[] notActions { get; set; }
        public string[] dataActions { get; set; }
        public string[] notDataActions { get; set; }
    }
}

/*
 * Enumerates deployment progress states, with none as the zero default.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    public enum azureSiteDeploymentStatus : int
    {
        none = 0, inProgress = 1, completed = 2, failed = 3
    }
}

/*
 * Enumerates recovery progress states, with the same four values as deployment status.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    public enum azureSiteRecoveryStatus : int
    {
        none = 0, inProgress = 1, completed = 2, failed = 3
    }
}

/*
 * Distinguishes full from incremental backups, with Full as 0.
 */
namespace Cyverex.Agent.ForestRecovery.Contracts.Models
{
    public enum BackupType
    {
        Full = 0,
        Incremental = 1
    }
}

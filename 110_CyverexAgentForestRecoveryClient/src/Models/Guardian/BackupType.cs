/*
 * Names the two backup kinds, full and incremental.
 */
namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian;

public enum BackupType
{
    full,

    incremental
}

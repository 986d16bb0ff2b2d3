/*
 * Outcome values for a restore; none and nothingRestored are separate members.
 */
namespace Cyverex.ServiceManager.Backup.Contracts.Models;

public enum restoreStatus
{
    none,
    restored,
    partiallyRestored,
    nothingRestored,
    failed
}

/*
 * Two-valued lock state of a volume, with Unlocked as zero.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public enum LockStatus
    {
        Unlocked = 0,
        Locked = 1
    }
}

/*
 * Encryption progress state of a volume numbered 0 to 7, covering fully decrypted or encrypted,
 * in-progress, suspended and wipe states.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public enum VolumeStatus
    {
        FullyDecrypted = 0,
        FullyEncrypted = 1,
        EncryptionInProgress = 2,
        DecryptionInProgress = 3,
        EncryptionSuspended = 4,
        DecryptionSuspended = 5,
        FullyEncryptedWipeInProgress = 6,
        FullyEncryptedWipeSuspended = 7
    }
}

/*
 * Holds encryption options: an optional method and an optional backup recovery key path, plus
 * wait-for-encrypted attempt and timeout values that default to 100 and 30000.
 */
using Cyverex.Agent.ForestRecovery.Storage.Contracts;

namespace Cyverex.Agent.ForestRecovery.Storage.Options
{
    public class EncryptionConfig
    {
        public EncryptionMethod? EncryptionMethod { get; set; }
        public string? BackupRecoveryKeyPath { get; set; }
        public int WaitForEncryptedAttempts { get; set; } = 100;
        public int WaitForEncryptedTimeout { get; set; } = 30000;
    }
}

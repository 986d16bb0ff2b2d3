/*
 * Plain data holder for one BitLocker volume's state: status enums from this namespace, a
 * completion percentage and an array of key protector strings.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public class BitLockerVolume
    {
        public VolumeStatus VolumeStatus { get; set; }

        public ProtectionStatus ProtectionStatus { get; set; }

        public LockStatus LockStatus { get; set; }

        public EncryptionMethod EncryptionMethod { get; set; }

        public int EncryptionPercentage{ get; set; }

        public string[] KeyProtector { get; set; }
    }
}

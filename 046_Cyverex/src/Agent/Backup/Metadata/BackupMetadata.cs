/*
 * Top-level description of one backup: source computer, OS version, total size, timestamp,
 * contained components, machine details for this host and for each entry in ForestControllers,
 * plus an encryption flag and a pass-phrase hash string.
 */
namespace Cyverex.Agent.Backup.Metadata
{
    public class BackupMetadata
    {
        public string ComputerName { get; set; }

        public Version OSVersion { get; set; }

        public ulong Size { get; set; }

        public DateTime DateTime { get; set; }

        public IEnumerable<BackupComponent> Components { get; set; }

        public IEnumerable<MachineInfo> ForestControllers { get; set; }

        public MachineInfo MachineInfo { get; set; }

        public bool IsEncrypted { get; set; }

        public string PassPhraseHash { get; set; }
    }
}

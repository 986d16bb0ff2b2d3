/*
 * Describes one prioritised backup item: target path and id, job details, checkpoint time and a
 * RebuildLinks flag.
 */
using System;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Backup.Contracts
{
    public class PriorityBackupItem
    {
        public IRequestPath Path { get; set; }
        public string Id { get; set; }
        public BackupJobDetails BackupConfig { get; set; }
        public bool RebuildLinks { get; set; }
        public DateTime CheckpointTime { get; set; }
    }
}

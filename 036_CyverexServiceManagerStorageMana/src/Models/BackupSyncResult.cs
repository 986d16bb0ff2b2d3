/*
 * Result of a backup sync, listing the backupSet records that were registered and those that were
 * deleted.
 */
namespace Cyverex.ServiceManager.Storage.Management.Models
{
    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

    using System.Collections.Generic;

    public class BackupSyncResult
    {
        public IEnumerable<backupSet> Registered { get; set; }

        public IEnumerable<backupSet> Deleted { get; set; }
    }
}

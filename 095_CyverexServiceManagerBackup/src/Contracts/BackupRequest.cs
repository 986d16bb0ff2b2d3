using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup.Contracts
{
    /// <summary>
    /// Encapsulates parameters for a Backup operation.
    /// Also used for Undelete operation, as config still comes from Backup job.
    /// </summary>
    public class BackupRequest
    {
        /// <summary>
        /// Configuration of the backup job that initated this request.
        /// </summary>
        public backupActionConfig Config { get; set; }

        /// <summary>
        /// Entity set that is to be backed up from the live system.
        /// </summary>
        public string Path => Config?.entitySet;

        /// <summary>
        /// Filter options to apply to the query when backing up from live system.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Checkpoint name that is recorded at the per entity level that corresponds to this request.
        /// </summary>
        public string CheckpointName { get; set; }

        /// <summary>
        /// RequestPath capturing the target part of the live request made.
        /// </summary>
        /// <remarks>This is the object we expect to backup.</remarks>
        public IRequestPath RequestPath { get; set; }

        /// <summary>
        /// RequestPath of the parent portion of a gliderequest.
        /// This gives you the system type etc.
        /// </summary>
        public GraphObject System { get; set; }

        /// <summary>
        /// Identifier of the system named in System, kept separately for use without the object.
        /// </summary>
        public string SystemId { get; set; }

        public string SystemName { get; set; }

        public string TypeName { get; set; }

        public string TypeDisplayName { get; set; }

        /// <summary>
        /// Null when RequestPath is null.
        /// </summary>
        public IEdmEntityType EntityType => RequestPath?.EntityType;

        /// <summary>
        /// indicates whether to use change tracking or not.
        /// </summary>
        public bool ChangeTracking { get; set; }

        /// <summary>
        /// indicated whether to use hash comparison for hybrid objects when deciding to synchronize
        /// </summary>
        public bool UseHashing { get; set; }
    }
}

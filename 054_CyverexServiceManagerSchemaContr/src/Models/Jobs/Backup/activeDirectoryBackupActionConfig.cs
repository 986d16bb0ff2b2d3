/*
 * Backup configuration subtype with no members of its own, inheriting every backup setting from
 * backupActionConfig and differing only in its graph type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Localization.Filters;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    [DisplayName("Backup")]
    public class activeDirectoryBackupActionConfig : backupActionConfig
    {
        /// <summary>
        /// Runs after backupActionConfig sets its own type name, so the subtype name is what
        /// remains.
        /// </summary>
        public activeDirectoryBackupActionConfig() { objectType = "cyverex.graph.activeDirectoryBackupActionConfig"; }
    }
}

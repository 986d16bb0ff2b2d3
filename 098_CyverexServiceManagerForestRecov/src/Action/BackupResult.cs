/*
 * Holds a backup set, its backup location and the agent action result together in one internal
 * object, so the three values can be passed as one.
 */
namespace Cyverex.ServiceManager.ForestRecovery.Action;

using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

internal class BackupResult
{
    internal backupSet Backup { get; set; }

    internal backupLocation Location { get; set; }

    /// <summary>
    /// Gets or sets agent action result.
    /// </summary>
    internal agentActionResult ActionResult { get; set; }
}

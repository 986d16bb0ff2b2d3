/*
 * Holds a controller's restore settings together with its selected and previous backup sets, so a
 * change of backup can be detected.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.ForestRecovery.Models;

public class ControllerSettingsBackup
{
	public restoreFromBackupFRDCSettings? Settings { get; set; }

	public backupSet? Selected { get; set; }

	public backupSet? Previous { get; set; }

	/// <summary>
	/// Compares backup ids ignoring case. Two nulls count as equal, so the result is false, while
	/// "ABC" against null counts as changed.
	/// </summary>
	public bool IsChanged => string.Compare(Selected?.backupId, Previous?.backupId, StringComparison.OrdinalIgnoreCase) != 0;
}

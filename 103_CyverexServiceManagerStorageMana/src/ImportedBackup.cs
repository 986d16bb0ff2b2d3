namespace Cyverex.ServiceManager.Storage.Management
{
	using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
	using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

	/// <summary>
	/// Imported Backup Media
	/// </summary>
	internal class ImportedBackup
	{
		/// <summary>
		/// Gets or sets the backup
		/// </summary>
		internal backupSet Backup { get; set; }

		/// <summary>
		/// Gets or sets the catalog
		/// </summary>
		internal catalogMetadata Catalog { get; set; }
	}
}

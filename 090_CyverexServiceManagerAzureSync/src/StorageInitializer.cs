/*
 * Creates the SyncServers table as a directory-object table with a unique index on name; when an
 * upgrade is in progress, it first registers one schema upgrade. That upgrade calls
 * AddInheritance, stamps rows without an objectType as azureADConnectServer, copies the Connectors
 * column into the JSON blob and drops the column.
 */
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.AzureSync;

/// <summary>
/// This class is responsible in initializing the storage with properties and tables
/// that are specifically needed by the Azure AD sync service.
/// </summary>
public sealed class StorageInitializer : IStorageInitializer
{
	private readonly ILog logger;

	public StorageInitializer(ILog logger)
	{
		this.logger = logger;
	}

	public string Name => "Azure AD Sync";

	public async Task InitAsync(IDatabaseModeler modeler)
	{
		if (modeler.IsUpgradeInProgress)
		{
			await UpgradeAsync(modeler);
		}

		var table = modeler.AddTable("SyncServers", TableTemplate.DirectoryObject, true);
		table.AddUniqueIndex("name");
	}

	private Task UpgradeAsync(IDatabaseModeler modeler)
	{
		modeler.AddUpgrade(350, UpgradeVersion349);

		return Task.CompletedTask;
	}

	private void UpgradeVersion349(IDatabaseUpgrade upgrade)
	{
		// The Connectors copy runs only while that column can still be queried, so a run after the
		// column is removed skips it.
		upgrade.GetTable("SyncServers")
						.AddInheritance()
						.RawUpdateCommand("jsonBlob = '{\"objectType\": \"cyverex.graph.azureADConnectServer\"}', objectType = 'cyverex.graph.azureADConnectServer' WHERE objectType IS NULL")
						.RawUpdateCommand("jsonBlob = JSON_MODIFY(jsonBlob, '$.connectors', JSON_QUERY(connectors)) WHERE Connectors IS NOT NULL", () => upgrade.Conditions.CanQueryColumn("SyncServers", "Connectors"))
						.RemoveColumn("Connectors");
	}
}

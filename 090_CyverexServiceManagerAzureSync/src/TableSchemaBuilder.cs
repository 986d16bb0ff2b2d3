/*
 * Maps the azureSyncConfiguration entity to the SyncServers table that StorageInitializer creates.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.AzureSync
{
	public sealed class TableSchemaBuilder : ITableSchemaBuilder
	{
		public void RegisterTables(IEntitySchemaRegistry storageRegistry)
		{
			storageRegistry.RegisterEntity<azureSyncConfiguration>("SyncServers");
		}
	}
}

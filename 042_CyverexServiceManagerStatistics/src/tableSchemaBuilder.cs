/*
 * Maps the statisticsCounter entity to the Counters table that StorageInitializer creates.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Statistics
{
	public sealed class TableSchemaBuilder : ITableSchemaBuilder
	{
		public void RegisterTables(IEntitySchemaRegistry storageRegistry)
		{
			storageRegistry.RegisterEntity<statisticsCounter>("Counters");
		}
	}
}

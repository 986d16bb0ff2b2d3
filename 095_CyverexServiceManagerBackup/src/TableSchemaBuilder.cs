/*
 * Binds each history model type to its storage table. The table names match those declared in
 * BackupStorageInitializer.InitAsync, so the entity mapping and the physical schema agree.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class TableSchemaBuilder : ITableSchemaBuilder
    {
        public TableSchemaBuilder()
        {
        }

        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {

            storageRegistry.RegisterEntity<historyRecord>("HistoryRecords");
            storageRegistry.RegisterEntity<Schema.Contracts.Models.History.partition>("Partitions");
            storageRegistry.RegisterEntity<Schema.Contracts.Models.History.checkpoint>("CheckPoints");
            storageRegistry.RegisterEntity<Schema.Contracts.Models.History.creationHistoryItem>("RecreateHistory");

            // restoreHistoryItem comes from the Models namespace, not from Models.History like the
            // other four.
            storageRegistry.RegisterEntity<Schema.Contracts.Models.restoreHistoryItem>("RestoreHistory");

        }
    }
}

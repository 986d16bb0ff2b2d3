/*
 * Registers the retentionRule entity against the RetentionRules table, the same table name the
 * storage initializer creates.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Retention;

public sealed class TableSchemaBuilder : ITableSchemaBuilder
{
    public void RegisterTables(IEntitySchemaRegistry storageRegistry)
    {
        storageRegistry.RegisterEntity<retentionRule>("RetentionRules");
    }
}

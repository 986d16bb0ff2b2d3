/*
 * Registers five stored entity models (jobs, job records, action records, execution messages and
 * job settings) with the storage registry, each under its own table name.
 */
namespace Cyverex.ServiceManager.Jobs
{
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Storage.Contracts.Schema;

    public sealed class TableSchemaBuilder : ITableSchemaBuilder
    {
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            storageRegistry.RegisterEntity<job>("Jobs");
            storageRegistry.RegisterEntity<jobRecord>("JobHistory");
            storageRegistry.RegisterEntity<actionRecord>("ActionHistory");
            storageRegistry.RegisterEntity<executionMessage>("Messages");
            storageRegistry.RegisterEntity<jobSettings>("JobSettings");
        }
    }
}

/*
 * Maps the subscription entity to the Subscriptions table, the same name the storage initializer
 * declares.
 */
namespace Cyverex.ServiceManager.Licensing
{
    using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
    using Cyverex.ServiceManager.Storage.Contracts.Schema;

    public sealed class TableSchemaBuilder : ITableSchemaBuilder
    {
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            storageRegistry.RegisterEntity<subscription>("Subscriptions");
        }
    }
}

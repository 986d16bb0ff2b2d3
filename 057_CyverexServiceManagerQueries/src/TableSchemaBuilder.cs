/*
 * Binds each query model type to the storage table declared for it: savedQuery maps to Queries,
 * and the five lookup element types map to Initiators, TargetObjects, ModifiedProperties,
 * ObjectTypes and Locations. These names must match the tables that StorageInitializer creates.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Queries
{
    public sealed class TableSchemaBuilder : ITableSchemaBuilder
    {
        /// <inheritdoc />
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            storageRegistry.RegisterEntity<savedQuery>("Queries");
            storageRegistry.RegisterEntity<initiatorElement>("Initiators");
            storageRegistry.RegisterEntity<targetObjectElement>("TargetObjects");
            storageRegistry.RegisterEntity<propertyNameElement>("ModifiedProperties");
            storageRegistry.RegisterEntity<objectTypeElement>("ObjectTypes");
            storageRegistry.RegisterEntity<locationElement>("Locations");
        }
    }
}

/*
 * Binds each schema model class to the storage table that holds it by registering seven entities
 * with the registry, using the table names the initializer creates and the link definitions
 * reference.
 */
namespace Cyverex.ServiceManager.Schema;


using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

public sealed class TableSchemaBuilder : ITableSchemaBuilder
{
    public void RegisterTables(IEntitySchemaRegistry storageRegistry)
    {
        _ = storageRegistry.RegisterEntity<structuredType>("SchemaTypes");
        _ = storageRegistry.RegisterEntity<enumType>("SchemaEnums");
        _ = storageRegistry.RegisterEntity<structuralProperty>("SchemaProperties");
        _ = storageRegistry.RegisterEntity<navigationProperty>("SchemaNavProperties");
        _ = storageRegistry.RegisterEntity<schemaOperation>("SchemaOperations");
        _ = storageRegistry.RegisterEntity<schemaTerm>("SchemaTerms");
        // schemaAnnotation rows live in SchemaAnnotationValues, the right-hand table of all four
        // annotation links.
        _ = storageRegistry.RegisterEntity<schemaAnnotation>("SchemaAnnotationValues");
    }
}

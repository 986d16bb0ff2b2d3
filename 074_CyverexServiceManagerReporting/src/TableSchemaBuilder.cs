using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Reporting;

/// <summary>
///     Represents a concrete <see cref="ITableSchemaBuilder" /> implemention for reporting.
/// </summary>
public sealed class TableSchemaBuilder : ITableSchemaBuilder
{
    /// <inheritdoc />
    public void RegisterTables(IEntitySchemaRegistry storageRegistry)
    {
        // Report entities are stored in the same "Reports" table that the storage initializer
        // creates.
        storageRegistry.RegisterEntity<report>("Reports");
    }
}

/*
 * Registers the archiveDatabase entity with the schema registry under "ArchiveDatabases", the
 * table name the Archives storage initializer declares.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Storage.Schema;

/// <summary>
///     Schema builder for the archive database table.
/// </summary>
public sealed class ArchiveDatabaseTableSchemaBuilder
    : ITableSchemaBuilder
{
    #region Interface Implementations

    /// <inheritdoc />
    public void RegisterTables(
        IEntitySchemaRegistry storageRegistry)
    {
        storageRegistry.RegisterEntity<archiveDatabase>("ArchiveDatabases", null);
    }

    #endregion
}

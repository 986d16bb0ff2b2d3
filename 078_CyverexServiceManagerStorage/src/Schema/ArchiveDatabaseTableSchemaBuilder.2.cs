/*
 * Maps the archiveDatabase entity type onto the ArchiveDatabases table by registering it with the
 * entity schema registry passed in.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.DependencyInjection;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Storage.Schema
{
    /// <summary>
    /// Registers the archive database table schema.
    /// </summary>
    [Service(typeof(ITableSchemaBuilder), Name = nameof(ArchiveDatabaseTableSchemaBuilder))]
    public sealed class ArchiveDatabaseTableSchemaBuilder : ITableSchemaBuilder
    {
        /// <summary>
        /// Registers the entity tables.
        /// </summary>
        /// <param name="storageRegistry">The schema registry.</param>
        public void RegisterTables(
            IEntitySchemaRegistry storageRegistry)
        {
            // The name must match the ArchiveDatabases table that
            // ArchiveDatabaseStorageInitializer creates, or the entity would point at a missing
            // table.
            storageRegistry
                .RegisterEntity<archiveDatabase>(
                    "ArchiveDatabases");
        }
    }
}

/*
 * Maps the auditLogEvent and eventCategory entities to the AuditLog and Categories tables, the
 * same table names that AuditStorageInitializer creates.
 */
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Audit.Schema;

/// <summary>
/// Builds entity schemas
/// </summary>
public sealed class TableSchemaBuilder : ITableSchemaBuilder
{
    /// <summary>
    /// Register entities
    /// </summary>
    public void RegisterTables(IEntitySchemaRegistry registry)
    {
        registry.RegisterEntity<auditLogEvent>("AuditLog");
        registry.RegisterEntity<eventCategory>("Categories");
    }
}

/*
 * Registers the four authority entity types with the storage layer, mapping principals, roles,
 * accounts and profile elements to the tables Principals, Roles, Accounts and ProfileElements.
 */
namespace Cyverex.ServiceManager.Authorization
{
    using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
    using Cyverex.ServiceManager.Storage.Contracts.Schema;

    /// <summary>
    /// Authorization table schema builder
    /// </summary>
    /// <seealso cref="ITableSchemaBuilder"/>
    public sealed class TableSchemaBuilder : ITableSchemaBuilder
    {
        /// <summary>
        /// Register entities
        /// </summary>
        /// <param name="storageRegistry">The storage registry</param>
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            // The table names are fixed strings, so renaming one changes where that entity type is
            // stored.
            storageRegistry.RegisterEntity<authorityPrincipal>("Principals");
            storageRegistry.RegisterEntity<authorityRole>("Roles");
            storageRegistry.RegisterEntity<account>("Accounts");
            storageRegistry.RegisterEntity<accountProfileElement>("ProfileElements");
        }
    }
}

/*
 * Maps the script entity to the Scripts table, the name the storage initializer creates.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Scripting
{
    public sealed class ScriptingTableSchemaBuilder : ITableSchemaBuilder
    {
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            storageRegistry.RegisterEntity<script>("Scripts");
        }
    }
}

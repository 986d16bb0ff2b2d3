/*
 * Maps the agent, managedHost and agentTask entities to the Agents, ManagedHosts and AgentTasks
 * tables, whose names must match those AgentsStorageInitializer creates.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Agents;
public sealed class AgentsTableSchemaBuilder : ITableSchemaBuilder
{
    public void RegisterTables(IEntitySchemaRegistry storageRegistry)
    {
        // Entities
        storageRegistry.RegisterEntity<agent>("Agents");
        storageRegistry.RegisterEntity<managedHost>("ManagedHosts");
        storageRegistry.RegisterEntity<agentTask>("AgentTasks");
    }
}

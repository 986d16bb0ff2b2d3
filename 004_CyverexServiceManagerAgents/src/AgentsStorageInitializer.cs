/*
 * Defines and migrates the database tables behind agents: ManagedHosts, Agents and AgentTasks,
 * plus a composite index on AgentTasks. InitAsync first registers the numbered upgrade steps, only
 * when the modeler reports an upgrade in progress, and then declares each table's current columns.
 * Each UpgradeVersion method holds the changes for one step and alters existing tables and indexes
 * through the IDatabaseUpgrade it receives. The table names used here are the ones
 * AgentsTableSchemaBuilder maps entities to, so the two must stay in step.
 */
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Storage.Contracts;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Agents;
public sealed class AgentsStorageInitializer : IStorageInitializer
{
    private readonly ILog logger;
    public AgentsStorageInitializer(ILog logger)
    {
        this.logger = logger;
    }

    public string Name => "Agents";

    public async Task InitAsync(IDatabaseModeler modeler)
    {

        // Upgrade steps are registered before the table declarations below; on a start with no
        // upgrade in progress none are registered.
        if (modeler.IsUpgradeInProgress)
        {
            await UpgradeAsync(modeler);
        }


        // Text columns given int.MaxValue as length are unbounded, while agentVersion is limited
        // to 15 characters and osVersion to 256; an index is added on name.
        modeler.AddTable("ManagedHosts", TableTemplate.DirectoryObject)
            .AddInt("state")
            .AddText("domain", length: int.MaxValue)
            .AddText("loggingSettings", length: int.MaxValue)
            .AddText("ipAddresses", length: int.MaxValue)
            .AddText("forest", length: int.MaxValue)
            .AddText("agentVersion", 15)
            .AddInt("registrationStatus")
            .AddDate("heartBeatDateTime")
            .AddInt("agentStatus")
            .AddText("osVersion", 256)
            .AddText("vmInfo", length: int.MaxValue)
            .AddGuid("recoverySiteId")
            .AddIndex("name");

        // AddJson adds the same column that UpgradeVersion144 adds to Agents tables created before
        // that step.
        modeler.AddTable("Agents", TableTemplate.DirectoryObject)
            .AddGuid("managedSystemId", false)
            .AddText("version", 15)
            .AddText("installationPath", length: int.MaxValue)
            .AddInt("status")
            .AddInt("registrationStatus")
            .AddText("secrets", length: int.MaxValue)
            .AddDate("heartBeatDateTime")
            .AddJson();

        modeler.AddTable("AgentTasks", TableTemplate.Base)
           .AddBool("builtIn")
           .AddDate("createdDateTime", false)
           .AddDate("lastModifiedDateTime", false)
           .AddDate("startedDateTime")
           .AddDate("completionDatetime")
           .AddDate("heartBeatDateTime")
           .AddGuid("agentId", false)
           .AddGuid("actionId")
           .AddText("command", length: int.MaxValue)
           .AddText("commandResult", length: int.MaxValue)
           .AddInt("executionState")
           .AddInt("executionResult")
           .AddText("errors", length: int.MaxValue)
            .AddIndex("actionId");
        // Composite index on agentId and executionState that also includes command and id;
        // UpgradeVersion172 creates the identical index for upgraded databases, so both
        // definitions must change together.
        modeler.AddIndex("AgentTasks", "IX_AgentTasks_agentId_state", false, "agentId", "executionState").Include("command", "id");

    }

    private Task UpgradeAsync(IDatabaseModeler modeler)
    {
        // Each step is registered with a number one higher than its method's suffix, for example
        // 142 runs UpgradeVersion141 and 352 runs UpgradeVersion351.
        modeler.AddUpgrade(142, UpgradeVersion141);

        //#3 Adding new column heartBeatDateTime in Agent Tasks Table
        modeler.AddUpgrade(144, UpgradeVersion143);

        //#3.1 Adding new column heartBeatDateTime in Agents Table
        modeler.AddUpgrade(145, UpgradeVersion144);
        modeler.AddUpgrade(149, UpgradeVersion148);
        modeler.AddUpgrade(150, UpgradeVersion149);
        modeler.AddUpgrade(159, UpgradeVersion158);

        modeler.AddUpgrade(169, UpgradeVersion168);
        modeler.AddUpgrade(170, UpgradeVersion169);
        modeler.AddUpgrade(172, UpgradeVersion171);

        modeler.AddUpgrade(173, UpgradeVersion172);
        modeler.AddUpgrade(352, UpgradeVersion351);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes the three AgentTasks indexes before dropping the table itself; InitAsync then
    /// declares AgentTasks with its current columns.
    /// </summary>
    private void UpgradeVersion141(IDatabaseUpgrade upgrade)
    {
        upgrade.GetIndex("AgentTasks", "IX_AgentTasks_id").Drop();
        upgrade.GetIndex("AgentTasks", "IX_AgentTasks_activityId").Drop();
        upgrade.GetIndex("AgentTasks", "IX_AgentTasks_agent_state").Drop();

        upgrade.GetTable("AgentTasks").Drop();
    }

    private void UpgradeVersion143(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("AgentTasks")
            .AddDate("heartBeatDateTime");
    }

    private void UpgradeVersion144(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("Agents")
        .AddDate("heartBeatDateTime")
        .AddJson();
    }

    private void UpgradeVersion148(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("ManagedHosts")
            .AddText("loggingSettings", length: int.MaxValue);
    }

    /// <summary>
    /// Replaces the single ipAddress column with ipAddresses and adds forest; this step copies
    /// nothing from the removed column.
    /// </summary>
    private void UpgradeVersion149(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("ManagedHosts")
            .RemoveColumn("ipAddress")
            .AddText("ipAddresses", length: int.MaxValue)
            .AddText("forest", length: int.MaxValue);
    }

    private void UpgradeVersion158(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("ManagedHosts")
            .AddText("agentVersion", 15)
            .AddInt("registrationStatus")
            .AddDate("heartBeatDateTime")
            .AddInt("agentStatus");
    }

    private void UpgradeVersion168(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("ManagedHosts")
            .AddText("osVersion", 256);
    }

    /// <summary>
    /// After recoverySiteId is added, the index on name is found by its column, dropped, and added
    /// again through the table.
    /// </summary>
    private void UpgradeVersion169(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("ManagedHosts")
            .AddGuid("recoverySiteId");

        upgrade.GetIndexByColumns("ManagedHosts", "name").Drop();
        upgrade.GetTable("ManagedHosts")
            .AddIndex("name");
    }

    private void UpgradeVersion171(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("ManagedHosts")
            .AddText("vmInfo", length: int.MaxValue);
    }

    /// <summary>
    /// The replacement index is created before IX_AgentTasks_agent_state is dropped, so AgentTasks
    /// keeps one of the two throughout this step.
    /// </summary>
    private void UpgradeVersion172(IDatabaseUpgrade upgrade)
    {
        //Update index for getNextTask performance
        upgrade.AddIndex("AgentTasks", "IX_AgentTasks_agentId_state", false, "agentId", "executionState").Include("command", "id");
        upgrade.GetIndex("AgentTasks", "IX_AgentTasks_agent_state").Drop();
    }

    /// <summary>
    /// Adds the same unbounded categories column to both Agents and ManagedHosts in a single step.
    /// </summary>
    private void UpgradeVersion351(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("Agents")
            .AddText("categories", length: int.MaxValue);

        upgrade.GetTable("ManagedHosts")
            .AddText("categories", length: int.MaxValue);
    }
}

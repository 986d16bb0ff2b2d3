/*
 * Defines the ExternalLinks table on the database modeler and registers it with the entity schema
 * registry. When the modeler reports an upgrade in progress, InitAsync first queues three
 * version-numbered migrations and only then adds the table definition. The first migration adds a
 * UIVersion column to the Global table. The second renames systemEntity columns to builtIn across
 * all tables. The third gives disabled columns a "0" default wherever they have none.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Init;

/// <summary>
/// Defines some common tables.
/// </summary>
public sealed class CommonStorageInitializer : IStorageInitializer, ITableSchemaBuilder
{
    private readonly log4net.ILog logger;

    /// <summary>
    /// Creates a new class instance.
    /// </summary>
    public CommonStorageInitializer(log4net.ILog logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc />
    public string Name => "Common";

    /// <summary>
    /// The priority order in which this instance should be processed compared to other instances.
    /// </summary>
    public int Priority => 1;

    /// <inheritdoc />
    public async Task InitAsync(IDatabaseModeler modeler)
    {
        // Upgrade steps are queued before the table is added, and only during an upgrade.
        if (modeler.IsUpgradeInProgress)
        {
            await UpgradeAsync(modeler);
        }

        //External Links
        modeler.AddTable("ExternalLinks",
                            TableTemplate.Base)
                            .AddText("originalObjectPath", int.MaxValue, true)
                            .AddCSText("originalId", 450)
                            .AddCSText("managedSystemId", 450)
                            .AddDate("deletedDateTime")
                            .AddText("objectType", 450)
                            .AddJson()
                            .AddText("objectName", int.MaxValue)
                            .AddUniqueIndex("originalId", "objectType");
    }

    /// <inheritdoc />
    public async Task RegisterTablesAsync(IEntitySchemaRegistry storageRegistry)
    {
        // Maps the ExternalLinks table to the entity name externalLinks under the given schema
        // key.
        await storageRegistry.RegisterEntityAsync("ExternalLinks", "cyverex.graph.entity", "externalLinks");
    }

    /// <summary>
    /// Pairs each migration with a version one above its method suffix, for example 310 with
    /// UpgradeVersion309.
    /// </summary>
    private async Task UpgradeAsync(IDatabaseModeler modeler)
    {
        if (modeler.IsUpgradeInProgress)
        {
            // UpgradeVersion309 is synchronous, so it goes through AddUpgrade, while the two async
            // steps are awaited through AddUpgradeAsync.
            modeler.AddUpgrade(310, UpgradeVersion309);
            await modeler.AddUpgradeAsync(322, UpgradeVersion321);
            await modeler.AddUpgradeAsync(352, UpgradeVersion351);
        }
    }

    private void UpgradeVersion309(IDatabaseUpgrade upgrade)
    {
        // Adds an integer UIVersion column to the existing Global table.
        upgrade.GetTable("Global").AddInt("UIVersion", false, 0);
    }

    private async Task UpgradeVersion321(IDatabaseUpgrade upgrade)
    {
        // Walks every table in the live schema, not just the tables this class defines.
        var tables = await upgrade.Database.Schema.GetTablesAsync();

        //Fix system entity spelling.
        foreach (var tbl in tables)
        {
            // Only tables that still have a systemEntity column are renamed, so a second pass
            // after the rename finds nothing to change.
            if (upgrade.Database.Schema.GetTableColumns(tbl.Name).Any(c => c.Name.Is("systemEntity")))
            {
                upgrade.GetTable(tbl.Name).RenameColumn("systemEntity", "builtIn");
            }
        }
    }

    private async Task UpgradeVersion351(IDatabaseUpgrade upgrade)
    {
        var tables = await upgrade.Database.Schema.GetTablesAsync();

        //Fix disabled column.
        foreach (var tbl in tables)
        {
            // FirstOrDefault yields null for tables without a disabled column, and those tables
            // are skipped.
            var disabledCol = upgrade.Database.Schema.GetTableColumns(tbl.Name).FirstOrDefault(c => c.Name.Is("disabled"));
            if (disabledCol is not null && disabledCol.DefaultValue is null)
            {
                // The default is passed as the string "0". Columns that already carry a default
                // are left as they are.
                upgrade.GetTable(tbl.Name).SetColumnDefault("disabled", "0");
            }
        }
    }
}

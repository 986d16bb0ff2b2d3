using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Retention;

public sealed class StorageInitializer : IStorageInitializer
{
    public StorageInitializer(log4net.ILog logger)
    {
        this.logger = logger;
    }

    public string Name => "Retention";

    public async Task InitAsync(IDatabaseModeler modeler)
    {
        if (modeler.IsUpgradeInProgress)
        {
            await UpgradeAsync(modeler);
        }

        // The table is declared in full on every start; the upgrades below only add columns to
        // tables created before those steps existed.
        modeler.AddTable("RetentionRules", TableTemplate.TemplateDirectoryObject)
            .AddText("path") // The root entity collection to apply the filter on. I.E: /agents/*
            .AddText("filter") // The filter query to apply to the path
            .AddText("retentionPolicy") // The retention policy to use
            .AddEnum<retentionAction>("action", false, retentionAction.remove) // The action type of rule (remove/moveToArchiveWhenAvailable/alwaysMoveToArchive)
            .AddUniqueIndex("name"); // Allow only one rule per name
    }

    private readonly log4net.ILog logger;

    /// <summary>
    /// Upgrade steps are registered only while an upgrade is in progress, keyed by the target
    /// version: 210 adds the action column and 318 adds originalTemplate.
    /// </summary>
    private Task UpgradeAsync(IDatabaseModeler modeler)
    {
        modeler.AddUpgrade(210, UpgradeVersion209);
        modeler.AddUpgrade(318, UpgradeVersion317);

        return Task.CompletedTask;
    }

    /// <summary>
    /// New column defaults to remove, the action of an unset rule.
    /// </summary>
    private void UpgradeVersion209(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("RetentionRules")
            .AddEnum<retentionAction>("action", false, retentionAction.remove);
    }

    private void UpgradeVersion317(IDatabaseUpgrade upgrade)
    {
        upgrade.GetTable("RetentionRules")
            .AddText("originalTemplate");
    }
}

using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Statistics;

/// <summary>
/// Initializes storage artifacts required for statistics.
/// </summary>
public sealed class StatsStorageInitializer : IStorageInitializer
{
    private readonly log4net.ILog logger;
    /// <summary>
    /// Initializes a new instance of the <see cref="StatsStorageInitializer"/> class.
    /// </summary>
    /// <param name="logger">A <see cref="ILog"/> object.</param>
    public StatsStorageInitializer(ILog logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc/>
    public string Name => "Stats";

    /// <summary>
    /// Called when database table should be created and feed with default values.
    /// </summary>
    /// <param name="modeler">Database modeler.</param>
    /// <returns>A task.</returns>
    public async Task InitAsync(IDatabaseModeler modeler)
    {
        // Upgrade steps are registered only during an upgrade and before the current table
        // definitions below.
        if (modeler.IsUpgradeInProgress)
        {
            await UpgradeAsync(modeler);
        }

        //Create the statistics collection table
        modeler.AddTable("Counters")
               .AddJson()
               .AddText("managedSystemId", 450)
               .AddText("minutelyStats")
               .AddText("hourlyStats")
               .AddText("dailyStats");

        //Create the security statistics collection table
        modeler.AddTable("AggregationRules", TableTemplate.DirectoryObject)
               .AddVersioning()
               .AddText("targetType", 450)
               .AddText("advancedFilter")
               .AddText("expression")
               .AddText("defaultTarget")
               .AddText("anrFilter")
               .AddText("commonConditions")
               .AddText("path")
               .AddText("aggregateBy")
               .AddText("aggregationDisplayNames")
               .AddText("counterName")
               .AddInt("numberOfTopElements", false, 0)
               .AddText("mandatoryElements")
               .AddText("otherValueName", 450)
               .AddText("otherValueDisplayName", 450);
    }

    /// <summary>
    /// Only registers the steps, with no asynchronous work, so it returns a completed task.
    /// </summary>
    private Task UpgradeAsync(IDatabaseModeler modeler)
    {
        // Each step adds columns that already appear in the full definitions in InitAsync. The
        // first argument is the schema version the step is registered under.
        modeler.AddUpgrade(309, UpgradeVersion308);
        modeler.AddUpgrade(311, UpgradeVersion310);
        return Task.CompletedTask;
    }

    private void UpgradeVersion308(IDatabaseUpgrade upgrade)
    {
        var table = upgrade.GetTable("AggregationRules");
        // Adds the aggregationDisplayNames column to an existing AggregationRules table.
        table.AddText("aggregationDisplayNames");
    }

    private void UpgradeVersion310(IDatabaseUpgrade upgrade)
    {
        var counters = upgrade.GetTable("Counters");
        // Adds the three interval stats columns to an existing Counters table.
        counters.AddText("minutelyStats")
                .AddText("hourlyStats")
                .AddText("dailyStats");
    }
}

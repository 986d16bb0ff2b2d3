using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Statistics;

/// <summary>
/// Builds DB mappings and oData models for statistics and reporting entities.
/// </summary>
public sealed class StatsSchemaBuilder : ISchemaBuilder, ITableSchemaBuilder
{
    /// <summary>
    /// Adds DB mappings for statistics and reporting entities.
    /// </summary>
    /// <param name="storageRegistry">Storage entity registry.</param>
    public void RegisterTables(IEntitySchemaRegistry storageRegistry)
    {
        // These names must match the tables created in StatsStorageInitializer.
        storageRegistry.RegisterEntity<statisticsCounter>("Counters");
        storageRegistry.RegisterEntity<aggregationRule>("AggregationRules");
    }

    /// <summary>
    /// Adds oData model mappings for statistics and reporting entities.
    /// </summary>
    /// <param name="modelBuilder">oData mode builder.</param>
    public void RegisterTypes(IModelBuilder modelBuilder)
    {
        //singleton
        var statsHost = modelBuilder.AddSingleton<statisticsRoot>("statistics");
        // Bound to the "statistics" singleton. Days and timeZone may be omitted by the caller.
        var stats = statsHost.Function("historyStats");
        stats.Parameter<int>("days").Optional();
        stats.Parameter<int>("timeZone").Optional();
        stats.Returns<changeStatsReport>();

        var threatStats = statsHost.Function("threatStats");
        threatStats.Parameter<int>("days").Optional();
        threatStats.Parameter<int>("timeZone").Optional();
        // Unlike days and timeZone, counterName must always be supplied.
        threatStats.Parameter<string>("counterName").Required();
        threatStats.Returns<threatStatsReport>();

        //counters
        var countersEntitySet = modelBuilder.AddEntitySet<statisticsCounter>("counters");
        // Rebuild is exposed both on the counters collection and on a single counter.
        countersEntitySet.Collection.Action("rebuild"); 
        countersEntitySet.Action("rebuild"); 

        //performance counters
        var perfCountersEntitySet = modelBuilder.AddEntity<performanceCounter>();
        // Reset is bound only to the collection, not to a single performance counter.
        perfCountersEntitySet.Collection.Action("reset"); 

        //aggregation rules
        var rulesEntitySet = modelBuilder.AddEntity<aggregationRule>();
        rulesEntitySet.Collection.Action("updateCounters"); 
    }

    /// <summary>
    /// Custom model changes.
    /// </summary>
    /// <param name="model">oData EDM model.</param>
    public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
    {
        //protection stats
        var stats = model.GetEntityType<statisticsRoot>();
        // Relies on "cyverex.graph.managedSystemObjects" already being in the model when
        // post-build runs.
        var returnType = new EdmComplexTypeReference(model.GetComplexType("cyverex.graph.managedSystemObjects")!, true);
        // Bound, non-composable function with no entity set path.
        var protectionStats = new EdmFunction("cyverex.graph", "protectionStats", returnType, true, null, false);
        var stringType = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), true);
        // For a bound function the binding parameter must be added first. Here it is a
        // non-nullable statisticsRoot.
        protectionStats.AddParameter("bindingParameter", new EdmEntityTypeReference(stats, false));
        protectionStats.AddParameter("systemId", stringType);

        model.AddElement(protectionStats);
    }
}

/*
 * Supplies the base singleton provider with the name "statistics" and one statisticsRoot instance,
 * which is created during construction.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Providers;

internal sealed class StatsSingletonProvider : BaseSingletonProvider
{
    public StatsSingletonProvider()
        : base("statistics", CreateInstance())
    {
    }

    private static singletonEntity CreateInstance()
    {
        // The id comes from WellKnownId.StatsRoot, so the root object keeps the same fixed id
        // every time it is created.
        return new statisticsRoot { id = WellKnownId.StatsRoot.ToString(), objectName = "statistics" };
    }
}

/*
 * Keeps one static list of counter collection keys for the whole process; Create builds each key
 * from its parameters and appends it, and Get and GetByType read that same list.
 */
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Statistics.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Statistics;

class PerfCounterKeys
{
    private static readonly List<CounterCollectionKey> aggregationKeys = new();

    internal static IEnumerable<CounterCollectionKey> Get() => aggregationKeys;

    /// <summary>
    /// Returns the first key added with this type, so later keys of the same type are never found;
    /// returns null when no key matches.
    /// </summary>
    internal static CounterCollectionKey GetByType(performanceCounterType type) => aggregationKeys.FirstOrDefault(c => c.CounterType == type);

    private static void Create(performanceCounterType counterType, performanceCounterClassification classification, string name,
        int aggregationLevel, Func<PerfCounterData, string> keyBuilder, performanceCounterType[] includedKeys, bool countOperations, params counterTargetSystemType[] types)
    {
        var collectionKey = new CounterCollectionKey
        {
            Name = name,
            CounterType = counterType,
            Classification = classification,
            KeyBuilder = keyBuilder,
            IncludedCounterTypes = includedKeys?.ToHashSet(),
            AggregationLevel = aggregationLevel,
            CountRequestType = countOperations
        };
        // TargetTypes is set only when at least one target type is passed; otherwise it keeps its
        // initial value.
        if (types != null && types.Any())
        {
            collectionKey.TargetTypes = new HashSet<counterTargetSystemType>(types);
        }

        aggregationKeys.Add(collectionKey);
    }
}

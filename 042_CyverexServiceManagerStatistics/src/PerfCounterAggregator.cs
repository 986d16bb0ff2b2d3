/*
 * Rolls finished counter data into running totals, grouped first by counter type and then by a
 * string key that each PerfCounterKeys entry builds from the data. One counter can add to several
 * groups: every key whose classification and target types match receives it. All access to the
 * totals goes through one lock, and readers get copies taken under that lock. Reset clears every
 * total.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Statistics.Extensions;
using Cyverex.ServiceManager.Statistics.Models;

namespace Cyverex.ServiceManager.Statistics
{
    public class PerfCounterAggregator
    {
        private readonly object locker = new object();
        /// <summary>
        /// Outer key is the aggregation counter type, inner key is the string produced by that
        /// key's KeyBuilder.
        /// </summary>
        private readonly Dictionary<Schema.Contracts.Models.Statistics.performanceCounterType, 
            Dictionary<string, AggregatedCounterData>> counters 
            = new Dictionary<Schema.Contracts.Models.Statistics.performanceCounterType, Dictionary<string, AggregatedCounterData>>();

        public PerfCounterAggregator()
        {
        }

        public void Add(PerfCounterData counterData)
        {
            lock (locker)
            {
                // Each key definition decides for itself whether this data belongs to it, so one
                // PerfCounterData can be counted under several counter types.
                foreach (var key in PerfCounterKeys.Get())
                {
                    AggregateCounter(key, counterData);
                }
            }
        }

        public void Reset()
        {
            lock (locker)
            {
                counters.Clear();
            }
        }

        public IEnumerable<string> GetCounterNames()
        {
            // Reads only the static key definitions, not the totals, so it takes no lock.
            return PerfCounterKeys.Get().Select(c => c.Name);
        }

        public IEnumerable<AggregatedCounterData> GetByAggregationType(Schema.Contracts.Models.Statistics.performanceCounterType counterName)
        {
            lock (locker)
            {
                if (counters.TryGetValue(counterName, out var counter))
                {
                    // Copied to an array inside the lock so callers never enumerate the live
                    // dictionary while Add changes it.
                    return counter.Values.ToArray();
                }
                return Array.Empty<AggregatedCounterData>();
            }
        }

        public IEnumerable<performanceCounterData> Get(params Schema.Contracts.Models.Statistics.performanceCounterType[] excluded)
        {
            var counterCollection = new List<performanceCounterData>();
            lock (locker)
            {
                // A null or empty exclusion list excludes nothing.
                var hasExclusions = excluded?.Any() == true;
                foreach (var key in PerfCounterKeys.Get())
                {
                    if (hasExclusions && excluded.Contains(key.CounterType))
                        continue;

                    if (counters.TryGetValue(key.CounterType, out var counter))
                    {
                        // Each stored total is converted with its key definition, so output
                        // follows PerfCounterKeys order.
                        counterCollection.AddRange(counter.Values.Select(c => c.ToCompexType(key)));
                    }
                }
            }
            return counterCollection;
        }

        /// <summary>
        /// Must run under the lock, which Add holds. Example: two counters of 10 items each with
        /// the same key value give one entry with ItemsProcessed 20 and TotalRequestCount 2.
        /// </summary>
        private void AggregateCounter(CounterCollectionKey key, PerfCounterData counterData)
        {
            try
            {
                if (key.Classification != counterData.CounterType)
                    return;

                // A null TargetTypes list matches every target type.
                if (key.TargetTypes != null && !key.TargetTypes.Contains(counterData.TargetType))
                    return;

                var keyValue = key.KeyBuilder(counterData);
                // A null key value means this key does not track the data, and nothing is
                // recorded.
                if (keyValue != null)
                {
                    if (!counters.TryGetValue(key.CounterType, out var counter))
                    {
                        counter = new Dictionary<string, AggregatedCounterData>();
                        counters.TryAdd(key.CounterType, counter);
                    }

                    if (!counter.TryGetValue(keyValue, out var data))
                    {
                        // The first data for a key seeds the entry with its own values; later data
                        // is added on.
                        data = new AggregatedCounterData(keyValue)
                        {
                            BytesProcessed = counterData.BytesProcessed,
                            ItemsProcessed = counterData.ItemsProcessed,
                            TimeElapsed = counterData.Elapsed,
                            AggregationLevel = key.AggregationLevel
                        };
                        counter.TryAdd(keyValue, data);
                    }
                    else
                    {
                        // LastReportTime is set only when an existing entry is updated, not when
                        // it is created.
                        data.LastReportTime = DateTime.UtcNow;
                        data.BytesProcessed += counterData.BytesProcessed;
                        data.TimeElapsed += counterData.Elapsed;
                        data.ItemsProcessed += counterData.ItemsProcessed;
                    }

                    if (key.CountRequestType)
                    {
                        switch (counterData.OperationType)
                        {
                            // Gets and searches both count as reads.
                            case requestType.@get:
                            case requestType.search:
                                data.ReadRequestCount++;
                                break;
                            case requestType.create:
                                data.CreateRequestCount++;
                                break;
                            case requestType.modify:
                                data.UpdateRequestCount++;
                                break;
                            case requestType.delete:
                                data.DeleteRequestCount++;
                                break;
                            default:
                                data.OtherRequestCount++;
                                break;
                        }
                    }
                    // Counted for every aggregated data item, whether or not the key splits counts
                    // by request type.
                    data.TotalRequestCount++;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

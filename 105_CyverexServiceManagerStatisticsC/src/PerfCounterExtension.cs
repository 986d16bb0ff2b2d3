/*
 * Merges and converts performance counter data. MergeCounters combines two sequences by pairing
 * entries that share a counter type and name, sums each pair with Add, and returns the merged set
 * sorted. ToPerfCounter turns one entry into a graph performanceCounter, taking its id from
 * GetCounterId and placing it under an optional parent path. ToPerfCounterType maps service types
 * to counter target systems.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Contracts
{
    public static class PerfCounterExtension
    {
        public static IEnumerable<performanceCounterData> MergeCounters(
            this IEnumerable<performanceCounterData> left,
            IEnumerable<performanceCounterData> right)
        {
            // When either side is null or empty, the other sequence is returned as it was passed
            // in, with no cloning or sorting. If both are null, the result is an empty array.
            if (left is null || !left.Any()) return right ?? Array.Empty<performanceCounterData>();
            if (right is null || !right.Any()) return left ?? Array.Empty<performanceCounterData>();

            // Add changes the objects that Clone returns, so the elements of left are never passed
            // to Add.
            var items = new List<performanceCounterData>(left.Select(k => k.Clone<performanceCounterData>()));

            foreach (var counter in right)
            {
                // Entries match on counterType and name only, so entries that differ only in
                // classification are merged. A linear search runs for each element of right.
                var existing = items.FirstOrDefault(k =>
                    k.counterType == counter.counterType &&
                    k.name == counter.name);

                // Duplicates within right also collapse. If right holds two "x" entries of the
                // same type and left has none, the first is cloned and the second is added into
                // that clone.
                if (existing is not null)
                    existing.Add(counter);
                else
                    items.Add(counter.Clone<performanceCounterData>());
            }

            // Sorting uses the enum's name text rather than its numeric value. Within a type, the
            // largest total processing time comes first.
            return items.OrderBy(k => k.counterType.ToString()).ThenByDescending(k => k.totalProcessingTime)
                .ToArray();
        }

        /// <summary>
        /// Sums nine count, byte, item and time fields into left in place and returns that same
        /// instance. Name, type, classification, aggregation level and duration are kept from left.
        /// </summary>
        public static performanceCounterData Add(this performanceCounterData left, performanceCounterData? right)
        {
            // A null right leaves left unchanged.
            if (right is null || right is null) return left;

            left.createRequestCount += right.createRequestCount;

            left.deleteRequestCount += right.deleteRequestCount;

            left.otherRequestCount += right.otherRequestCount;

            left.readRequestCount += right.readRequestCount;

            left.totalBytesProcessed += right.totalBytesProcessed;

            left.totalItemsProcessed += right.totalItemsProcessed;

            left.totalProcessingTime += right.totalProcessingTime;

            // The total is summed as given and is not rebuilt from the per-kind counts.
            left.totalRequestCount += right.totalRequestCount;

            left.updateRequestCount += right.updateRequestCount;

            return left;
        }

        /// <summary>
        /// Service types without a mapping here become undefined.
        /// </summary>
        public static counterTargetSystemType ToPerfCounterType(this serviceType serviceType)
        {
            return serviceType switch
            {
                serviceType.azureAD => counterTargetSystemType.azureAD,
                serviceType.activeDirectory => counterTargetSystemType.activeDirectory,
                serviceType.exchangeOnline => counterTargetSystemType.exo,
                serviceType.azureRM => counterTargetSystemType.azureRM,
                _ => counterTargetSystemType.undefined
            };
        }

        public static string GetCounterId(this performanceCounterData counterData)
        {
            // The id depends only on type, classification and name, so equal triples always give
            // equal ids. For example, two merged entries keep the id of the first.
            var name = $"{counterData.counterType}_{counterData.classification}_{counterData.name}";

            // Base64 of the UTF-8 bytes turns any characters in the name into a fixed alphabet.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name));
        }

        public static performanceCounter ToPerfCounter(this performanceCounterData counterData, string? parentPath)
        {
            var counterId = GetCounterId(counterData);
            // Without a parent path, objectPath stays null.
            string? path = null;

            if (!string.IsNullOrEmpty(parentPath))
                path = GraphPath.Build(parentPath, counterId);

            // The counter holds plain numbers, so no count or rate is null. Rates are per second
            // from milliseconds: 50 requests in 2000 ms give 25. Rates stay 0 when processing time
            // is zero, which avoids division by zero.
            return new performanceCounter()
            {
                id = counterId,
                objectType = "cyverex.graph.performanceCounter",
                objectPath = path,

                name = counterData.name,
                objectName = counterData.name,
                counterType = counterData.counterType,

                classification = counterData.classification,

                totalBytesProcessed = counterData.totalBytesProcessed,
                totalItemsProcessed = counterData.totalItemsProcessed,
                totalProcessingTime = counterData.totalProcessingTime,
                totalRequestCount = counterData.totalRequestCount,

                createRequestCount = counterData.createRequestCount > 0 ? counterData.createRequestCount : 0,
                deleteRequestCount = counterData.deleteRequestCount > 0 ? counterData.deleteRequestCount : 0,
                otherRequestCount = counterData.otherRequestCount > 0 ? counterData.otherRequestCount : 0,
                readRequestCount = counterData.readRequestCount > 0 ? counterData.readRequestCount : 0,
                updateRequestCount = counterData.updateRequestCount > 0 ? counterData.updateRequestCount : 0,

                requestsPerSecond = counterData.totalProcessingTime.TotalMilliseconds == 0
                    ? 0
                    : counterData.totalRequestCount * 1000 / counterData.totalProcessingTime.TotalMilliseconds,

                itemsPerSecond = counterData.totalProcessingTime.TotalMilliseconds == 0
                    ? 0
                    : counterData.totalItemsProcessed * 1000 / counterData.totalProcessingTime.TotalMilliseconds,

                aggregationLevel = counterData.aggregationLevel,
                duration = counterData.duration
            };
        }
    }
}

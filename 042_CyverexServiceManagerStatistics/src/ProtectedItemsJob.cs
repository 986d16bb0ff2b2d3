/*
 * Counts non-deleted history objects for each managed system, meaning tenants and domains, and
 * stores the results in one protected-items counter record. ExecuteAsync calls CountObjectsAsync.
 * That method runs a grouped count query on every history partition and maps each row's object
 * type to a counter name through schema annotations, caching the names for the run. It builds
 * per-system counter arrays plus totals summed by name. ExecuteAsync then looks up the existing
 * counter record: it creates one when none exists and totals are non-empty, otherwise it updates
 * the record only when CompareCounters finds the per-system counts changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Statistics
{
    public class ProtectedItemsJob : IInternalJob
    {
        /// <summary>
        /// Value returned by GetId.
        /// </summary>
        internal const string Id = "64592EB4-4272-464B-9DB8-2B2205D6794D";
        /// <summary>
        /// Set only when a new counter record is created; the update path leaves the name unset.
        /// </summary>
        private const string counterName = "Protected Objects Statistics";
        private readonly ILog log;
        private readonly IRequestService requestService;
        private readonly IHistoryService historyService;
        private readonly IAnnotationService annotationService;
        private readonly ISchema schema;
        /// <summary>
        /// Built once in the constructor and returned unchanged by GetSchedule.
        /// </summary>
        private readonly schedule schedule;

        public ProtectedItemsJob(
            IRequestService requestService,
            IHistoryService historyService,
            IAnnotationService annotationService,
            ISchema schema,
            ILog log)
        {
            this.log = log;
            this.requestService = requestService;
            this.historyService = historyService;
            this.annotationService = annotationService;
            this.schema = schema;

            // Runs hourly, 30 minutes past the construction minute, wrapped into 0..59: built at
            // 10:45 gives 75, so minute 15; built at 10:10 gives minute 40.
            var minute = DateTime.UtcNow.Minute + 30;
            schedule = new hourlySchedule
            {
                period = 1,
                minute = minute >= 60 ? minute - 60 : minute
            };
        }

        public string GetId() => Id;

        public schedule GetSchedule() => schedule;

        /// <summary>
        /// Matches the objectType used in ExecuteAsync's filter to find the stored record.
        /// </summary>
        public string GetCounterType() => "cyverex.graph.protectedItemsCounter";

        public async Task ExecuteAsync(
            CancellationToken token,
            IDictionary<string, object> parameters = null)
        {
            log.Info("Collecting protected items counters");
            // Item1 holds the per-system counters and Item2 the totals summed by counter name.
            var typeCounters = await CountObjectsAsync(token);

            // Only the first record with this objectType is read, so one record is created once
            // and then updated in place.
            var counters = await requestService.SearchFirstAsync(
                GraphPath.Counters,
                filterOptions: new QueryOption[]
                {
                    new FilterOption("objectType eq 'cyverex.graph.protectedItemsCounter'")
                });

            if (counters == null)
            {
                var totalTypeCounters = typeCounters.Item2;
                // A null or empty totals array means nothing was counted, so no record is created.
                if ((totalTypeCounters?.Any()).IsNotTrue())
                {
                    log.Info("Empty total type counters.");
                    return;
                }

                var protectedItems = new protectedItemsCounter
                {
                    name = counterName,
                    systemEntity = true,
                    totals = totalTypeCounters,
                    objectsPerSystem = typeCounters.Item1
                };

                await requestService.CreateAsync(GraphPath.Counters, protectedItems);
            }
            else
            {
                // Stored per-system counters are read as graph objects so they can be compared
                // with the freshly counted ones.
                var systemCounters = counters.GetAsGraphCollection(nameof(protectedItemsCounter.objectsPerSystem));
                // The write is skipped only when both sides exist and match; a stored record
                // without objectsPerSystem is always updated.
                if (systemCounters != null &&
                    typeCounters.Item1 != null &&
                    CompareCounters(systemCounters, typeCounters.Item1))
                {
                    log.Info("PO counters have not changed");
                    return;
                }

                // Only totals and objectsPerSystem go into the update body; name and systemEntity
                // are not set here.
                var newCounter = new protectedItemsCounter
                {
                    totals = typeCounters.Item2,
                    objectsPerSystem = typeCounters.Item1
                };

                var id = counters.GetId();
                await requestService.UpdateAsync(
                    new[] { GraphPath.Counters, id },
                    newCounter);
            }
        }

        private async Task<(managedSystemObjects[], longCounterValue[])> CountObjectsAsync(
            CancellationToken cancellationToken)
        {
            // Accumulator with at most one entry per system name, found by linear search.
            var perSystemcounters = new List<managedSystemObjects>();

            var list = await requestService.SearchAllAsync(
                GraphPath.Tenants,
                new[] { "id", "name" });
            // Tenants and domains share one lookup list, since rows are matched to either kind by
            // id.
            var systems = new List<GraphObject>(list);

            var enumerable = await requestService.SearchAllAsync(
                GraphPath.Domains,
                new[] { "id", "name" });
            systems.AddRange(enumerable);

            // One timestamp for the whole run, so every per-system and total counter carries the
            // same collectedDateTime.
            var time = DateTime.UtcNow;
            // Object type to counter name cache, case-insensitive and local to this run, so schema
            // and annotation lookups happen once per type.
            var counterNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var entityHistories = await historyService.GetEntityInfosAsync();
            foreach (var entityHistory in entityHistories)
            {
                // Cancellation is checked once per history partition, not per row.
                cancellationToken.ThrowIfCancellationRequested();
                var setStart = DateTime.UtcNow;
                List<GraphObject> results = null;
                // Directory-object partitions are also grouped by objectType because their rows
                // can map to different counter names. Other partitions are grouped only by managed
                // system, so their rows fall under the partition's root counter name.
                if (entityHistory.EntityType.FullTypeName() == "microsoft.ad.directoryObject")
                {
                    var countApply = new ApplyOption(
                        "filter(deletedDateTime eq null)/groupby((managedSystemId, objectType), aggregate($count as count))");

                    results = await requestService.SearchAllAsync(
                        new[] { "history", entityHistory.Partition.name },
                        applyOptions: new QueryOption[] { countApply });
                }
                else
                {
                    var countApply = new ApplyOption(
                        "filter(deletedDateTime eq null)/groupby((managedSystemId), aggregate($count as count))");

                    results = await requestService.SearchAllAsync(
                        new[] { "history", entityHistory.Partition.name },
                        applyOptions: new QueryOption[] { countApply });
                }

                // Root name applies to rows with no objectType or with the partition's own type.
                var rootTypeCounterName = GetCounterName(entityHistory.EntityType, counterNames);
                foreach (var row in results)
                {
                    var counterName = rootTypeCounterName;
                    var objectType = row.GetObjectType();
                    if (objectType != null &&
                        entityHistory.EntityType.FullTypeName() != objectType)
                    {
                        // A subtype without a counter-name annotation is counted as "Others".
                        counterName = GetCounterName(objectType, counterNames) ?? rootTypeCounterName;
                    }

                    var systemId = row.GetManagedSystemId();
                    // Rows whose managedSystemId matches no tenant or domain have no name and are
                    // dropped with a log entry.
                    var system = systems.FirstOrDefault(sys => sys.GetId().IsIdEqual(systemId));
                    var systemName = system?.GetName();
                    if (systemName == null)
                    {
                        log.Info($"Ignoring PO counters for system {systemId}");
                        continue;
                    }

                    // Entries are keyed by system name, so rows with the same system name add into
                    // one entry.
                    var perSystemCounters = perSystemcounters.FirstOrDefault(sys => sys.systemName == systemName);
                    if (perSystemCounters == null)
                    {
                        perSystemCounters = new managedSystemObjects
                        {
                            systemName = systemName,
                            systemId = systemId,
                            objects = new[]
                            {
                                new longCounterValue
                                {
                                    // A row without a count value contributes zero.
                                    name = counterName,
                                    count = row.Get("count", 0),
                                    collectedDateTime = time
                                }
                            }
                        };
                        perSystemcounters.Add(perSystemCounters);
                    }
                    else
                    {
                        var counter = perSystemCounters.objects
                            .FirstOrDefault(item => item.name == counterName);
                        if (counter != null)
                        {
                            // The same counter name from several partitions or object types
                            // accumulates: 40 in one partition and 10 in another under name X
                            // gives X = 50.
                            counter.count += row.Get("count", 0);
                        }
                        else
                        {
                            counter = new longCounterValue
                            {
                                name = counterName,
                                count = row.Get("count", 0),
                                collectedDateTime = time
                            };
                            // objects is an array, so appending a counter means building a new
                            // array.
                            perSystemCounters.objects = perSystemCounters.objects.Concat(new[] { counter }).ToArray();
                        }
                    }
                }
                log.Info($"System counters set: {entityHistory.EntityType.FullTypeName()} {(DateTime.UtcNow - setStart)}"); 
            }

            foreach (var perSystem in perSystemcounters)
            {
                log.Info($"System object counters: {perSystem.systemName}");
                foreach (var counter in perSystem.objects)
                {
                    log.Info($"--- Type: {counter.name} Count: {counter.count}");
                }
            }

            // Sums across systems by name: system A {X:5} and system B {X:3, Y:2} give totals X:8,
            // Y:2. The result is empty when no row was kept, which makes ExecuteAsync skip
            // creation.
            var totalCounters = perSystemcounters.SelectMany(item => item.objects)
                .GroupBy(item => item.name)
                .Select(
                    group => new longCounterValue
                    {
                        collectedDateTime = time,
                        name = group.Key,
                        count = group.Sum(item => item.count)
                    })
                .ToArray();

            return (perSystemcounters.ToArray(), totalCounters);
        }

        private bool CompareCounters(
            IEnumerable<GraphObject> left,
            IEnumerable<GraphObject> right)
        {
            // A null side equals only another null.
            if (left == null || right == null)
                return right == left;
            // Different system counts mean a system appeared or vanished, which counts as a
            // change.
            if (left.Count() != right.Count())
                return false;

            // Systems are paired by systemId, not by position or name.
            var rightSystemCounters = right.Select(item => item.ToDerivedType<managedSystemObjects>());
            foreach (var leftSystem in left.Select(item => item.ToDerivedType<managedSystemObjects>()))
            {
                var rightSystem = rightSystemCounters.FirstOrDefault(item => item.systemId == leftSystem.systemId);
                if (rightSystem == null)
                    return false;

                var counters = leftSystem.GetAsGraphCollection(nameof(managedSystemObjects.objects))
                    ?.Select(item => item.ToDerivedType<longCounterValue>());
                var rightCounters = rightSystem.GetAsGraphCollection(nameof(managedSystemObjects.objects))
                    ?.Select(item => item.ToDerivedType<longCounterValue>());
                // Both sides lacking an objects collection count as equal; only one side lacking
                // it counts as a change.
                if (counters == null || rightCounters == null)
                {
                    if (counters == rightCounters)
                        continue;

                    return false;
                }

                // Equal lengths plus every left name found with the same count means equal sets,
                // given unique names per system. collectedDateTime is ignored, so a run with
                // identical counts writes nothing.
                if (counters.Count() != rightCounters.Count())
                    return false;
                foreach (var leftObject in counters)
                {
                    var rightObject = rightCounters.FirstOrDefault(item => item.name == leftObject.name);
                    if (rightObject == null || rightObject.count != leftObject.count)
                        return false;
                }
            }

            return true;
        }

        private string GetCounterName(IEdmEntityType entityType, Dictionary<string, string> counterNames)
        {
            // Rows whose partition has no entity type are counted as "Others".
            if (entityType == null)
            {
                return "Others";
            }

            return GetCounterName(entityType.FullTypeName(), counterNames);
        }

        private string GetCounterName(string objectType, Dictionary<string, string> counterNames)
        {
            // A cached name is returned as is, including a cached "Others".
            if (counterNames.TryGetValue(objectType, out var name))
            {
                return name;
            }

            var policyType = schema.GetEntityType(objectType);
            // Types unknown to the schema return "Others" without being cached, so each such row
            // repeats the schema lookup.
            if (policyType == null)
            {
                return "Others";
            }

            // The counter name comes from the type's ObjectCounterName annotation; an annotated
            // type without a value is cached as "Others".
            var counter = annotationService.GetTypeAnnotation(policyType, ShortTerms.ObjectCounterName);
            name = counter?.Get<string>(ShortTerms.ObjectCounterName) ?? "Others";
            // TryAdd keeps the first name stored for a type.
            counterNames.TryAdd(objectType, name);
            return name;
        }

        /// <summary>
        /// Counts non-deleted user history objects belonging to one tenant and logs the result.
        /// Single quotes in the tenant id are doubled so the id stays a valid quoted literal in the
        /// filter.
        /// </summary>
        private async Task<OfficeObjects> CountOfficeUsersAsync(
            GraphObject managedTenant,
            CancellationToken cancellationToken)
        {
            var historyInfo = await historyService.GetEntityInfoAsync("microsoft.graph.user");

            var filter =
                $"{nameof(historyObject.deletedDateTime)} eq null and {nameof(historyObject.managedSystemId)} eq '{managedTenant.GetId()?.Replace("'", "''")}'";
            var usersCount = await requestService.CountAsync(
                new[] { "history", historyInfo.Partition.name },
                filterOptions: new QueryOption[] { new FilterOption(filter) });

            var counter = new OfficeObjects()
            {
                TenantName = managedTenant.GetName(),
                UserCount = usersCount
            };
            log.Info($"Office counters. Tenant: {counter.TenantName} Users: {counter.UserCount}");
            return counter;
        }

        private async Task<AdObjects> CountAdUsersAsync(
            GraphObject managedPartition,
            CancellationToken cancellationToken)
        {
            var historyInfo = await historyService.GetEntityInfoAsync("microsoft.ad.directoryObject");

            // Counts non-deleted AD user entries of one partition: objectClass includes User,
            // sAMAccountName is present, sAMAccountType equals the given value, and
            // managedSystemId matches the quote-escaped partition id.
            var filter =
                $"{nameof(directoryObject.objectClass)}/any(x:x eq 'User') and {nameof(directoryObject.sAMAccountName)} ne null and {nameof(historyObject.deletedDateTime)} eq null and {nameof(directoryObject.sAMAccountType)} eq {805306368} and {nameof(historyObject.managedSystemId)} eq '{managedPartition.GetId()?.Replace("'", "''")}'";
            var usersCount = await requestService.CountAsync(
                new[] { "history", historyInfo.Partition.name },
                filterOptions: new QueryOption[] { new FilterOption(filter) });

            var counter = new AdObjects()
            {
                DomainName = managedPartition.GetName(),
                UserCount = usersCount
            };
            log.Info($"AD counters. Domain: {counter.DomainName} Users: {counter.UserCount}");
            return counter;
        }

        /// <summary>
        /// Result of CountOfficeUsersAsync: the tenant's name with its user count.
        /// </summary>
        internal class OfficeObjects
        {
            internal string TenantName { get; set; }

            internal long UserCount { get; set; }
        }

        /// <summary>
        /// Result of CountAdUsersAsync: the domain's name with its user count.
        /// </summary>
        internal class AdObjects
        {
            internal string DomainName { get; set; }

            internal long UserCount { get; set; }
        }
    }
}

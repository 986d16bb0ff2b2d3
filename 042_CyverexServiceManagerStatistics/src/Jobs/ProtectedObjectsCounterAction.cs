/*
 * Counts non-deleted objects in each history partition, grouped by managed system and counter
 * name, and stores the result as one built-in protected-items counter. The execute step calls the
 * counting routine, then either creates the counter or replaces the stored one, skipping the write
 * when the per-system counts match. Counting resolves system names from tenants and domains and
 * maps entity types to counter names through schema annotations. A per-run dictionary caches these
 * names. Before each write, a comparer sorts the values so that "Others" comes last.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Statistics.Jobs
{
    internal sealed class ProtectedObjectsCounterAction : JobActionBase<protectedObjectsCounterActionConfig>
    {
        /// <summary>
        /// Fixed identifier given to the counter when it is first created, so the built-in counter
        /// always has the same id.
        /// </summary>
        private const string Id = "64592EB4-4272-464B-9DB8-2B2205D6794D";
        private const string counterName = "Protected Objects Statistics";

        private readonly IRequestService requestService;
        private readonly IHistoryService historyService;
        private readonly IAnnotationService annotationService;
        private readonly ISchema schema;
        private readonly IEdmEntityType adObjType;

        public ProtectedObjectsCounterAction(IRequestService requestService,
                                             IHistoryService historyService,
                                             IAnnotationService annotationService,
                                             ISchema schema,
                                             ILog logger)
            : base(logger)
        {
            this.requestService = requestService;
            this.historyService = historyService;
            this.annotationService = annotationService;
            this.schema = schema;
            // Resolved once here; during counting, reference equality with this type decides
            // whether history rows are also grouped by object type.
            this.adObjType = schema.GetEntityType("microsoft.ad.directoryObject");
        }

        /// <summary>
        /// When a counter already exists, it is replaced with the new values unless its per-system
        /// counts match the new ones. Without a stored counter, one is created only if some totals
        /// were collected. The boolean passed to AllocateResult is true on both no-write paths and
        /// false after a write.
        /// </summary>
        protected override async Task<actionResult> SafeExecuteAsync(protectedObjectsCounterActionConfig actionConfig,
                                                                     IJobActionContext context)
        {
            this.logger.Info("Collecting protected items counters");

            var typeCounters = await this.CountObjectsAsync(context.CancellationToken).ConfigureAwait(false);
            // A null result is taken to mean that no protected-items counter has been stored yet.
            var poCounter = await this.requestService.SearchFirstAsync(GraphPath.Counters,
                                                                  options: new QueryOption[] { new FilterOption("objectType eq 'cyverex.graph.protectedItemsCounter'") }).ConfigureAwait(false);

            if (poCounter is null)
            {
                // On a first run with nothing counted, no empty counter is created; a later run
                // with data will create it.
                if (typeCounters.Totals is null || !typeCounters.Totals.Any())
                {
                    this.logger.Info("Empty total type counters.");
                    return context.AllocateResult<commonActionResult>(executionResult.success, true);
                }
                await this.CreateCounterAsync(typeCounters).ConfigureAwait(false);
                await context.Messages.ReportAsync(Messages.Stats_ProtectedObjectCounterUpdated, severity.informational).ConfigureAwait(false);
            }
            else
            {
                // The stored per-system collection is compared with the fresh one; if either side
                // is null the comparison is skipped and the counter is rewritten.
                var poCounters = poCounter.GetAsGraphCollection("objectsPerSystem");
                if (poCounters is not null && typeCounters.PerSystem is not null && this.CompareCounters(poCounters, typeCounters.PerSystem))
                {
                    this.logger.Info("PO counters have not changed");
                    return context.AllocateResult<commonActionResult>(executionResult.success, true);
                }

                // The new values replace the stored totals and per-system lists completely rather
                // than being merged into them.
                var updatedCounter = this.OrderCounters(new protectedItemsCounter
                {
                    totals = typeCounters.Totals,
                    objectsPerSystem = typeCounters.PerSystem
                });

                await this.requestService.UpdateAsync(GraphPath.Build(GraphPath.Counters, poCounter.GetId()), updatedCounter, true).ConfigureAwait(false);
                await context.Messages.ReportAsync(Messages.Stats_ProtectedObjectCounterUpdated, severity.informational).ConfigureAwait(false);
            }

            return context.AllocateResult<commonActionResult>(executionResult.success, false);
        }

        private async Task CreateCounterAsync(CounterValues values)
        {
            var poCounter = new protectedItemsCounter
            {
                id = ProtectedObjectsCounterAction.Id,
                name = ProtectedObjectsCounterAction.counterName,
                builtIn = true,
                totals = values.Totals,
                objectsPerSystem = values.PerSystem
            };

            await this.requestService.CreateAsync(GraphPath.Counters, OrderCounters(poCounter)).ConfigureAwait(false);
        }

        /// <summary>
        /// Each history partition is queried with an OData apply that drops deleted rows and counts
        /// by managed system (and by object type for directory objects). Each count row is then
        /// merged into a per-system list keyed by counter name. Totals are derived afterwards by
        /// summing across systems.
        /// </summary>
        private async Task<CounterValues> CountObjectsAsync(CancellationToken cancellationToken)
        {
            var perSystemcounters = new List<managedSystemObjects>();
            var allTenants = await this.requestService.SearchAllAsync(GraphPath.Tenants,
                                                                      new[] { "id", "name" }).ConfigureAwait(false);
            // Tenants and domains are combined into one list so a managedSystemId can be matched
            // against either.
            var systems = allTenants.ToList();
            var allDomains = await this.requestService.SearchAllAsync(GraphPath.Domains,
                                                                      new[] { "id", "name" }).ConfigureAwait(false);
            systems.AddRange(allDomains);
            // One timestamp is shared by every value from this run, so all counters report the
            // same collection time.
            var collectionTime = DateTime.UtcNow;
            // Case-insensitive cache from type name to counter name, so each type is resolved
            // against the schema at most once per run.
            var counterNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var entityHistories = await this.historyService.GetEntityInfosAsync().ConfigureAwait(false);
            foreach (var entityHistory in entityHistories)
            {
                // Cancellation is checked only between partitions, not during a partition's query
                // or merge.
                cancellationToken.ThrowIfCancellationRequested();
                var setStart = DateTime.UtcNow;
                ApplyOption apply;
                //Group by objecttype to be able to resolve derived types
                if (entityHistory.EntityType == adObjType)
                    apply = new ApplyOption($"filter(deletedDateTime eq null)/groupby((managedSystemId, objectType), aggregate($count as count))");
                else
                    apply = new ApplyOption($"filter(deletedDateTime eq null)/groupby((managedSystemId), aggregate($count as count))");

                var entityCounters = await this.requestService.SearchAllAsync(GraphPath.Build("history", entityHistory.Partition.name),
                                                                              options: new[] { apply }).ConfigureAwait(false);
                var entityCounterName = GetCounterName(entityHistory.EntityType, counterNames);
                foreach (var entityCounter in entityCounters)
                {
                    var counterName = entityCounterName;
                    var objectType = entityCounter.GetObjectType();
                    // A row whose object type is a derived type gets that type's own counter name,
                    // falling back to the partition's name.
                    if (objectType is not null && entityHistory.EntityType.FullTypeName() != objectType)
                    {
                        counterName = GetCounterName(objectType, counterNames) ?? entityCounterName;
                    }

                    var systemId = entityCounter.GetManagedSystemId();
                    // Rows whose system id matches no tenant or domain are logged and dropped, so
                    // they count toward neither per-system values nor totals.
                    var systemName = systems.FirstOrDefault(sys => sys.GetId().IsIdEqual(systemId))?.GetName();
                    if (systemName is null)
                    {
                        logger.Info($"Ignoring PO counters for system {systemId}");
                        continue;
                    }
                    // Per-system entries are looked up by system name, while systemId is stored
                    // only from the first row that creates the entry.
                    var systemCounter = perSystemcounters.FirstOrDefault(sys => sys.systemName == systemName);
                    if (systemCounter is null)
                    {
                        var counterValue = new longCounterValue
                        {
                            name = counterName,
                            count = entityCounter.Get("count", 0),
                            collectedDateTime = collectionTime
                        };
                        systemCounter = new managedSystemObjects
                        {
                            systemName = systemName,
                            systemId = systemId,
                            objects = new[] { counterValue }
                        };
                        perSystemcounters.Add(systemCounter);
                    }
                    else
                    {
                        // Rows sharing a counter name are summed, e.g. two derived types both
                        // named "Users" with counts 4 and 6 give a single "Users" value of 10.
                        var objCounter = systemCounter.objects.FirstOrDefault(item => item.name == counterName);
                        if (objCounter is not null)
                        {
                            objCounter.count += entityCounter.Get("count", 0);
                        }
                        else
                        {
                            objCounter = new longCounterValue
                            {
                                name = counterName,
                                count = entityCounter.Get("count", 0),
                                collectedDateTime = collectionTime
                            };
                            // The objects array is rebuilt with the new value appended, because
                            // arrays cannot grow in place.
                            systemCounter.objects = systemCounter.objects.Concat(new[] { objCounter }).ToArray();
                        }
                    }
                }
                this.logger.Info($"System counters set: {entityHistory.EntityType.FullTypeName()} {DateTime.UtcNow - setStart}");
            }

            // Totals sum each counter name across all systems, e.g. "Users" 3 on one system and 5
            // on another give a total "Users" of 8.
            var totals = perSystemcounters.SelectMany(item => item.objects)
                                          .GroupBy(item => item.name)
                                          .Select(group => new longCounterValue
                                          {
                                              collectedDateTime = collectionTime,
                                              name = group.Key,
                                              count = group.Sum(item => item.count)
                                          });

            return new CounterValues()
            {
                Totals = totals.ToArray(),
                PerSystem = perSystemcounters.ToArray()
            };
        }

        /// <summary>
        /// Order-insensitive equality: systems are matched by systemId and values by name, and only
        /// counts are compared, so a change in collectedDateTime alone still counts as equal.
        /// </summary>
        private bool CompareCounters(IEnumerable<GraphObject> left, IEnumerable<GraphObject> right)
        {
            if (left is null || right is null)
            {
                return right == left;
            }
            // A difference in the number of systems means not equal, without any deserialization.
            if (left.Count() != right.Count())
            {
                return false;
            }

            var deserializedRight = right.Select(item => item.ToDerivedType<managedSystemObjects>());
            foreach (var leftSystem in left.Select(item => item.ToDerivedType<managedSystemObjects>()))
            {
                // If several entries share a systemId, only the first one is used for the match.
                var rightSystem = deserializedRight.FirstOrDefault(item => item.systemId == leftSystem.systemId);
                if (rightSystem is null)
                {
                    return false;
                }

                var leftSystemObjs = leftSystem.GetAsGraphCollection("objects")?.Select(item => item.ToDerivedType<longCounterValue>());
                var rightSystemObjs = rightSystem.GetAsGraphCollection("objects")?.Select(item => item.ToDerivedType<longCounterValue>());
                // A system with no objects collection on either side counts as equal; if only one
                // side is missing it, they are not equal.
                if (leftSystemObjs is null || rightSystemObjs is null)
                {
                    if (leftSystemObjs == rightSystemObjs)
                    {
                        continue;
                    }
                    return false;
                }

                if (leftSystemObjs.Count() != rightSystemObjs.Count())
                {
                    return false;
                }

                foreach (var leftObject in leftSystemObjs)
                {
                    // Together with the equal-count check above, finding every left name on the
                    // right with the same count is taken as equality.
                    var rightObject = rightSystemObjs.FirstOrDefault(item => item.name == leftObject.name);
                    if (rightObject is null || rightObject.count != leftObject.count)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A null entity type maps straight to the "Others" bucket.
        /// </summary>
        private string GetCounterName(IEdmEntityType entityType, Dictionary<string, string> counterNames)
        {
            if (entityType is null)
                return CounterComparer.Others;
            return GetCounterName(entityType.FullTypeName(), counterNames);
        }

        /// <summary>
        /// Resolution order: cache, then schema lookup, then the type's counter-name annotation. An
        /// unknown type or a missing annotation gives "Others", and only a successful schema lookup
        /// adds the result to the cache.
        /// </summary>
        private string GetCounterName(string objectType, Dictionary<string, string> counterNames)
        {
            if (counterNames.TryGetValue(objectType, out var counterName))
            {
                return counterName;
            }

            var type = schema.GetEntityType(objectType);
            if (type is null)
            {
                return CounterComparer.Others;
            }

            counterName = annotationService.GetTypeAnnotation(type, ShortTerms.ObjectCounterName)
                                           ?.Get<string>(ShortTerms.ObjectCounterName) ?? CounterComparer.Others;
            counterNames.TryAdd(objectType, counterName);

            return counterName;
        }

        /// <summary>
        /// Sorts in place and returns the same instance; "Others" is placed after all named
        /// counters, in totals and within each system's objects.
        /// </summary>
        private protectedItemsCounter OrderCounters(protectedItemsCounter counter)
        {
            if (counter.totals is not null && counter.totals.Any())
            {
                counter.totals = counter.totals.OrderBy(c => GetCounterValueName(c), new CounterComparer())
                                               .ToArray();
            }

            if (counter.objectsPerSystem is not null && counter.objectsPerSystem.Any())
            {
                foreach (var counterSystem in counter.objectsPerSystem)
                {
                    if (counterSystem.objects is not null && counterSystem.objects.Any())
                    {
                        counterSystem.objects = counterSystem.objects.OrderBy(c => GetCounterValueName(c), new CounterComparer())
                                                           .ToArray();
                    }
                }
            }

            return counter;
        }

        /// <summary>
        /// Null-tolerant key selector for sorting, so a null value sorts by a null name instead of
        /// throwing here.
        /// </summary>
        internal static string GetCounterValueName(longCounterValue counter)
        {
            return counter?.name;
        }

        /// <summary>
        /// Holds one run's results: summed totals per counter name, and per-system values.
        /// </summary>
        internal class CounterValues
        {
            internal longCounterValue[] Totals { get; set; }

            internal managedSystemObjects[] PerSystem { get; set; }
        }

        internal class CounterComparer : IComparer<string>
        {
            internal const string Others = "Others";

            /// <summary>
            /// "Others" always compares greater. For example, sorting "Users", "Others", "Groups"
            /// gives "Groups", "Users", "Others".
            /// </summary>
            public int Compare(string left, string right)
            {
                if (left == Others)
                {
                    return 1;
                }

                if (right == Others)
                {
                    return -1;
                }
                // Names other than "Others" use string.CompareTo, which is a current-culture
                // comparison.
                return left.CompareTo(right);
            }
        }
    }
}

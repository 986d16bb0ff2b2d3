/*
 * Fills in who initiated recorded changes on managed systems: change records with no initiator go
 * to an Office or AD audit service that matches them against audit events, and the initiators
 * found are written back with batch updates. The bulk path pages through a system's records by
 * persistent id and saves each page's results through UpdateInitiatorAsync. It then runs
 * CorrelateInitiatorAsync once to copy initiators onto records that share a correlation id.
 * Single-record rediscovery and related-event search reuse the same services with a one-record
 * DiscoveryResult. A DiscoveryResult is the state shared across these steps: it collects record
 * initiators, tracks which are saved and accumulates UpdatedCount, while saved event-to-record
 * pairs go into the correlation cache.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Audit
{
    /// <summary>
    /// Office tenants go to the Office audit service. RediscoverInitiatorAsync and
    /// GetRelatedEventsAsync send every other system to the AD service, while bulk discovery and
    /// InitialCheckAsync act only for Office tenants and AD domains.
    /// </summary>
    public class AuditService : IAuditService
    {
        private readonly ILog logger;
        private readonly IManagementSystems managementSystems;
        private readonly IRequestService requestService;
        private readonly ICollectorFactory collectorFactory;
        private readonly IAdAuditService adAuditService;
        private readonly IOfficeAuditService officeAuditService;
        /// <summary>
        /// Passed into every DiscoveryResult built here, and written by SaveUpdatesAsync with each
        /// successfully saved audit event id and its record id.
        /// </summary>
        private readonly IAuditCorrelationCache correlationCache;
        private readonly IAnnotationLookup annotationLookup;

        /// <summary>
        /// Stores the dependencies as given; no argument is checked for null here.
        /// </summary>
        public AuditService(
            IManagementSystems managementSystems,
            IAuditCorrelationCache correlationCache,
            IRequestService requestService,
            ICollectorFactory collectorFactory,
            IAdAuditService adAuditService,
            IOfficeAuditService officeAuditService,
            IAnnotationLookup annotationLookup,
            ILog logger)
        {
            this.logger = logger;
            this.managementSystems = managementSystems;
            this.requestService = requestService;
            this.collectorFactory = collectorFactory;
            this.adAuditService = adAuditService;
            this.officeAuditService = officeAuditService;
            this.correlationCache = correlationCache;
            this.annotationLookup = annotationLookup;
        }

        /// <summary>
        /// True only when the system is found and not disabled. Lookup failures are logged as
        /// warnings and reported as false rather than thrown.
        /// </summary>
        public async Task<bool> IsAvailableAsync(string systemId)
        {
            try
            {
                var system = await this.managementSystems.TryGetSystemAsync(systemId);

                return system != null && !system.IsDisabled();
            }
            catch (Exception exception)
            {
                this.logger.Warn($"An error occurred when checking audit availability. System: {systemId}", exception);
            }

            return false;
        }

        /// <summary>
        /// Only Office tenants and AD domains are processed; any other kind is logged as a warning
        /// and the call returns without error.
        /// </summary>
        public async Task DiscoverInitiatorsAsync(
            string systemId,
            IAuditCounters counters,
            TimeSpan expirationPeriod,
            IJobActionContext context)
        {
            var system = await this.managementSystems.GetSystemByIdAsync(systemId);

            if (system.IsOfficeTenant() || system.IsAdDomain())
            {
                await this.DiscoverInitiatorsAsync(system, counters, context, expirationPeriod);
                return;
            }

            this.logger.Warn($"Audit is not availble for system {systemId}");
        }

        /// <summary>
        /// The record is fetched by id alone, without the null-initiator filter the bulk path uses;
        /// a record that isn't found is ignored without logging.
        /// </summary>
        public async Task RediscoverInitiatorAsync(string recordId)
        {
            var changeRecords = await this.requestService.TryGetAsync(GraphPath.Build(GraphPath.ChangeRecords, recordId));

            if (changeRecords == null)
            {
                return;
            }

            this.logger.Info($"Rediscovering initiator. Record: {changeRecords}");

            var system = await this.managementSystems.GetSystemByIdAsync(changeRecords.GetManagedSystemId());

            // Total count 1 matches the single record passed below, and the expiration period is
            // TimeSpan.MaxValue.
            var result = new DiscoveryResult(
                system,
                this.correlationCache,
                this.annotationLookup,
                1,
                TimeSpan.MaxValue,
                DiscoveryOperation.Rediscover);

            // Any system that is not an Office tenant goes to the AD service here, with no
            // AD-domain check, and no job context is passed.
            if (system.IsOfficeTenant())
            {
                await this.officeAuditService.DiscoverInitiatorsAsync(
                    null,
                    new[]
                    {
                        changeRecords
                    },
                    result);
            }
            else
            {
                await this.adAuditService.DiscoverInitiatorsAsync(
                    null,
                    new[]
                    {
                        changeRecords
                    },
                    result);
            }

            // The record's own initiator is saved before correlation copies initiators from this
            // same result onto records with the same correlation id.
            await this.UpdateInitiatorAsync(result);
            await this.CorrelateInitiatorAsync(result, system);

            this.logger.Info($"Processed correlated records. System: {system.GetName()}");
        }

        /// <summary>
        /// Returns null when the record is missing or no related event matched; otherwise returns
        /// either the matched events themselves or an audit log search restricted to them.
        /// </summary>
        public async Task<IGraphEnumerator> GetRelatedEventsAsync(string recordId, IQueryOptions queryOptions)
        {
            var changeRecords = await this.requestService.TryGetAsync(GraphPath.Build(GraphPath.ChangeRecords, recordId));

            if (changeRecords == null)
            {
                return null;
            }

            changeRecords.IsGeneratedKind();

            var system = await this.managementSystems.GetSystemByIdAsync(changeRecords.GetManagedSystemId());

            var result = new DiscoveryResult(
                system,
                this.correlationCache,
                this.annotationLookup,
                1,
                TimeSpan.MaxValue,
                DiscoveryOperation.Search);

            IEnumerable<EventSearchResult> relatedEvents = null;

            if (system.IsOfficeTenant())
            {
                relatedEvents = await this.officeAuditService.GetRelatedEventsAsync(changeRecords, result);
            }
            else
            {
                relatedEvents = await this.adAuditService.GetRelatedEventsAsync(changeRecords, result);
            }

            // A deferred query over relatedEvents, enumerated again by each use below.
            var matchedEvents = relatedEvents.Where(item => item.Matched);

            if (!matchedEvents.Any())
            {
                return null;
            }

            // With no caller query options, the selected events of all matched results are
            // returned directly, deduplicated by id, with no server query.
            var options = queryOptions.Build().ToList();

            if (!options.Any())
            {
                return new CollectionSearchResultsEnumerator(
                    matchedEvents.SelectMany(item => item.SelectedEvents)
                        .DistinctBy(item => item.GetId())
                        .ToArray());
            }

            // Each matched filter is wrapped and OR-ed, e.g. filters f1 and f2 give '(f1) or
            // (f2)'; a caller filter x then becomes '(x) and ((f1) or (f2))', so only matched
            // events that also satisfy the caller's filter come back.
            var matchedFilter = string.Join(" or ", matchedEvents.Select(item => $"({item.Filter})"));

            var filterOpt = options.FirstOrDefault(item => item is FilterOption);

            if (filterOpt != null)
            {
                // Remove filter option, we'll add it again merged with selected events
                options = options.Where(o => o != filterOpt).ToList();

                filterOpt = new FilterOption(
                    $"({filterOpt.Value}) and ({matchedFilter})");
            }
            else
            {
                filterOpt = new FilterOption(matchedFilter);
            }

            // The merged filter is added last; the caller's other options are kept unchanged.
            options.Add(filterOpt);

            var response = await this.requestService.SearchAsync(GraphPath.AuditLog, options: options);

            return response.Items;
        }

        public async Task InitialCheckAsync(IEnumerable<GraphObject> records, bool correlate)
        {
            // Groups records by managed system and passes each group to its system's check;
            // systems that are missing or of another kind are skipped.
            foreach (var group in records.GroupBy(item => item.GetManagedSystemId()))
            {
                // A null system skips its group instead of failing the whole call.
                var system = await this.managementSystems.TryGetSystemAsync(group.Key);

                if (system != null && system.IsAdDomain())
                {
                    // Receives only this group's records.
                    await this.adAuditService.InitialCheckAsync(system, group, correlate);
                }
                else if (system != null && system.IsOfficeTenant())
                {
                    await this.officeAuditService.InitialCheckAsync(system, group, correlate);
                }
            }
        }

        /// <summary>
        /// Sizes the DiscoveryResult from a count of this system's records with a null initiator
        /// name, runs the paging loop and logs the totals. Any failure, including cancellation, is
        /// logged at info level and rethrown.
        /// </summary>
        private async Task DiscoverInitiatorsAsync(GraphObject system,
            IAuditCounters counters,
            IJobActionContext context,
            TimeSpan expirationPeriod)
        {
            this.logger.Info($"Discovering initiators. System: {system.GetName()}");

            var countFilter = $"{PropName.ManagedSystemId} eq '{system.GetId()}'" +
                              $" and {HistoryRecordProps.InitiatorName} eq null";

            // Taken once before paging; the loop does not stop on this count but on an empty page.
            var totalRecordCount = await this.requestService.CountAsync(
                GraphPath.ChangeRecords,
                new[]
                {
                    new FilterOption(countFilter)
                });

            try
            {
                var result = new DiscoveryResult(
                    system,
                    this.correlationCache,
                    this.annotationLookup,
                    (int)totalRecordCount,
                    expirationPeriod,
                    DiscoveryOperation.Correlation);

                await this.DiscoverInitiatorsAsync(system, context, counters, result);

                this.logger.Info(
                    $"Audit discovery complted. System '{system.GetName()}'" +
                    $" Initial: {totalRecordCount} Updated: {result.UpdatedCount} Expired: {result.ExpiredCount}");
            }
            catch (Exception exception)
            {
                this.logger.Info($"Failed to discover initiators for system '{system.GetName()}': {exception.Message}");
                throw;
            }
        }

        /// <summary>
        /// Each pass asks for up to 1000 records with PersistentId greater than the highest id seen
        /// so far, hands them to the matching audit service and saves the new initiators.
        /// Correlation runs once after the last page, and its failures are logged and swallowed, so
        /// the initiators already saved stand.
        /// </summary>
        private async Task DiscoverInitiatorsAsync(
            GraphObject system,
            IJobActionContext context,
            IAuditCounters counters,
            DiscoveryResult discoveryResult)
        {
            var isAzure = system.IsOfficeTenant();

            var lastId = 0L;

            while (true)
            {
                // A cancellation throws out of the loop; the finally disposes the timer and the
                // correlation step after the loop is skipped.
                context.ThrowIfCancellationRequested();

                // The PersistentId cursor moves the loop forward: records whose initiator stays
                // unknown keep a null name and would be returned on every pass without it.
                var filter = $"{PropName.ManagedSystemId} eq '{system.GetId()}'" +
                             $" and {HistoryRecordProps.InitiatorName} eq null" +
                             $" and {PropName.PersistentId} gt {lastId}";

                var timer = TimeWatcher.Create().Start();

                try
                {
                    var pageSize = 1000;

                    var options = new List<QueryOption>
                    {
                        new TopOption(pageSize),
                        new FilterOption(filter),
                        new OrderOption(PropName.PersistentId, true)
                    };

                    var records = await this.requestService.SearchPageAsync(GraphPath.ChangeRecords, options: options);

                    if (!records.Any())
                    {
                        break;
                    }

                    // Timestamps from one timer split a pass: Q is query time, D discovery, U
                    // saving and T the whole pass.
                    var queryTime = timer.Elapsed;

                    if (isAzure)
                    {
                        await this.officeAuditService.DiscoverInitiatorsAsync(context, records, discoveryResult);
                    }
                    else
                    {
                        await this.adAuditService.DiscoverInitiatorsAsync(context, records, discoveryResult);
                    }

                    // counters is optional; null skips progress reporting.
                    if (counters != null)
                    {
                        await counters.ReportProcessedRecordsAsync(records.Count);
                    }

                    // A cancellation here drops the page just discovered before any of it is
                    // saved.
                    context.ThrowIfCancellationRequested();

                    var discoverTime = timer.Elapsed;

                    await this.UpdateInitiatorAsync(discoveryResult);

                    if (counters != null)
                    {
                        // Receives the running UpdatedCount of the whole result, not the count for
                        // this page.
                        await counters.ReportUpdatedRecordsAsync(discoveryResult.UpdatedCount);
                    }

                    this.logger.Info(
                        $"Initiators discovery. System: {system.GetName()} Records: {records.Count} Q: {queryTime} D: {discoverTime - queryTime} U: {timer.Elapsed - discoverTime} T: {timer.Elapsed}");

                    // Next cursor is the largest PersistentId in the page, e.g. a page with ids
                    // 1001 to 2000 makes the next filter 'gt 2000'; a record without the property
                    // counts as 0.
                    lastId = records.Max(item => item.Get(PropName.PersistentId, 0L));
                }
                finally
                {
                    timer?.Dispose();
                }
            }

            try
            {
                var timer = TimeWatcher.Create().Start();

                try
                {
                    // Uses the initiators and empty-initiator records gathered over the whole run.
                    await this.CorrelateInitiatorAsync(discoveryResult, system);

                    if (counters != null)
                    {
                        // Reports the running total again, now including correlated updates.
                        await counters.ReportUpdatedRecordsAsync(discoveryResult.UpdatedCount);
                    }

                    this.logger.Info($"Processed correlated records. System: {system.GetName()} Time: {timer.Elapsed}");
                }
                finally
                {
                    timer?.Dispose();
                }
            }
            catch (Exception exception)
            {
                this.logger.Warn($"Faield to process correlated records. System: {system.GetName()}", exception);
            }
        }

        /// <summary>
        /// Saves each initiator in the result not yet marked saved, one update per change record,
        /// and adds the number that succeeded to UpdatedCount. Name, id and audit log id are always
        /// written, even when null; parameters and event time only when present.
        /// </summary>
        private async Task UpdateInitiatorAsync(DiscoveryResult discoveryResult)
        {
            var items = discoveryResult.RecordInitiators
                .Where(item => !item.Saved)
                .ToArray();

            if (!items.Any())
            {
                return;
            }

            var updates = Array.ConvertAll(items, item =>
            {
                var values = new GraphObject();

                values.Set(HistoryRecordProps.InitiatorName, item.Initiator?.Name);
                values.Set(HistoryRecordProps.InitiatorId, item.Initiator?.Id);
                values.Set(HistoryRecordProps.AuditLogId, item.EventId);

                if (item.AdditionalDetails?.Any() == true)
                {
                    values.Set(HistoryRecordProps.Parameters, item.AdditionalDetails);
                }

                if (item.EventDateTime.HasValue)
                {
                    values.Set(HistoryRecordProps.EventDateTime, item.EventDateTime.Value);
                }

                // A non-empty id sets discovered whatever the name, as does a null id with a
                // non-empty name; the enum is stored as an int.
                var status = discoveryStatus.pending;

                // An empty initiator id counts as discovered only if a name is present, and as
                // expired otherwise; a null id with no name leaves the status at pending.
                if (string.Empty.Equals(item.Initiator?.Id))
                {
                    if (string.IsNullOrEmpty(item.Initiator?.Name))
                    {
                        status = discoveryStatus.expired;
                    }
                    else
                    {
                        status = discoveryStatus.discovered;
                    }
                }
                else if (item.Initiator?.Id != null || !string.IsNullOrEmpty(item.Initiator?.Name))
                {
                    status = discoveryStatus.discovered;
                }

                values.Set(HistoryRecordProps.DiscoveryStatus, (int)status);

                return new InitiatorUpdateItem
                {
                    Id = item.RecordId,
                    Values = values,
                    Matcher = item.Matcher
                };
            });

            // SaveUpdatesAsync catches save failures and returns 0 when the batch call itself
            // throws, so a rejected batch does not fail this method.
            discoveryResult.UpdatedCount += await this.SaveUpdatesAsync(discoveryResult.ManagedSystem?.GetName(), updates);

            // Every selected item is marked saved even if its own update failed in the batch, so
            // later calls on the same result don't send it again.
            foreach (var item in items)
            {
                item.Saved = true;
            }
        }

        /// <summary>
        /// Sends one batch update of change records and returns how many succeeded. Updates
        /// carrying parameters first get the stored parameters merged in; after sending, each
        /// successful update with both an audit log id and a record id is recorded in the
        /// correlation cache with its matcher. Errors are logged, not thrown.
        /// </summary>
        private async Task<int> SaveUpdatesAsync(string systemName, InitiatorUpdateItem[] updates)
        {
            var updateCount = 0;

            if (updates.Any() != true)
            {
                return updateCount;
            }

            try
            {
                this.logger.Info($"Updating initiators. System: {systemName} Count: {updates.Length}");

                // Only updates with a non-null Parameters value need the stored parameters read
                // first.
                var auxParamRecordUpdates = updates.Where(u => u.Values.IsNotNullValue(HistoryRecordProps.Parameters));

                if (auxParamRecordUpdates.Any())
                {
                    // These are PATCH requests, need to add values that are not included in the PATCH request

                    var auxFilter = string.Join(" or ", auxParamRecordUpdates.Select(a => $"{PropName.Id} eq '{a.Id}'")) + $" and {HistoryRecordProps.Parameters}/any()";

                    // Reads back only id and parameters; found parameters are added to the
                    // matching update's values with AddKeyValues, so they are sent with the new
                    // ones.
                    var auxParamRecords = await this.requestService.SearchAllAsync<historyRecord>(
                        GraphPath.ChangeRecords,
                        attributes: new[]
                        {
                            PropName.Id,
                            HistoryRecordProps.Parameters
                        },
                        options: new[]
                        {
                            new FilterOption(auxFilter)
                        });

                    if (auxParamRecords.Any())
                    {
                        foreach (var paramUpdate in auxParamRecordUpdates)
                        {
                            var paramRecord = auxParamRecords.FindById(paramUpdate.Id, PropName.Id);

                            if (paramRecord?.parameters != null)
                            {
                                paramUpdate.Values.AddKeyValues(HistoryRecordProps.Parameters, paramRecord?.parameters);
                            }
                        }
                    }
                }

                var response = await this.requestService.BatchUpdateAsync(GraphPath.ChangeRecords, updates);

                // Distinct nested error messages are joined into one warning, so many records
                // failing for the same reason log the message once.
                if (response.IsPartiallyFailed && response.Errors != null)
                {
                    var errors = response.NestedIds
                        .Select(item => response.GetNestedError(item)?.Message)
                        .Where(item => item != null)
                        .Distinct()
                        .ToArray();

                    this.logger.Warn($"Unable to update records. {string.Join("\r\n", errors)}");
                }

                // e.g. 1000 updates with 3 failed nested requests count as 997.
                updateCount = updates.Count() - response.FailedCount;

                // NestedIds are paired with updates by position, so the i-th id is read as the
                // response for the i-th update; if fewer ids come back, updates past the last id
                // are not cached.
                var keys = response.NestedIds.ToArray();

                for (var idx = 0; idx < updates.Length; idx++)
                {
                    if (idx >= keys.Length)
                    {
                        break;
                    }

                    if (response.IsNestedFailed(keys[idx]))
                    {
                        continue;
                    }

                    var update = updates[idx];
                    var eventId = update?.Values?.Get<string>(HistoryRecordProps.AuditLogId);

                    // Only saves with an audit log id are cached, linking that event to the record
                    // it was written to.
                    if (!string.IsNullOrEmpty(eventId))
                    {
                        if (!string.IsNullOrEmpty(update?.Id))
                        {
                            await this.correlationCache.SetEventRecordAsync(eventId, update.Id, update.Matcher);
                        }
                    }
                }
            }
            catch (BatchFailedException exception)
            {
                // A batch whose every nested failure is a conflict is not logged; other nested
                // failures, or none listed, log a warning. An exception raised before the count is
                // computed leaves the result at 0.
                if (exception.NestedExceptions == null || !exception.NestedExceptions.All(item => item is ConflictException))
                {
                    this.logger.Warn("Unable to update records", exception);
                }
            }
            catch (Exception exception)
            {
                this.logger.Warn("Unable to update records", exception);
            }

            return updateCount;
        }

        /// <summary>
        /// For each correlation id among the empty-initiator records, the initiator comes from one
        /// discovered in this result with that id, or else from the first stored record of the same
        /// system with that id and a non-null initiator name. Groups with no source, or whose
        /// source has a null initiator id, are left unchanged.
        /// </summary>
        private async Task CorrelateInitiatorAsync(DiscoveryResult discoveryResult, GraphObject system)
        {
            this.logger.Info($"Correlating initiators. System: {discoveryResult.SystemName}");

            foreach (var groupped in discoveryResult.EmptyInitiators.GroupBy(item => item.CorrelationId))
            {
                var correlationId = groupped.Key;

                var patch = new historyRecord();

                var recordInitiator = discoveryResult.RecordInitiators.FirstOrDefault(item => item.CorrelationId == correlationId);

                if (recordInitiator != null)
                {
                    // Copies id, name, audit log id and parameters from the in-memory initiator,
                    // and the event time only when set.
                    patch.initiatorId = recordInitiator.Initiator.Id;
                    patch.initiatorName = recordInitiator.Initiator.Name;
                    patch.auditLogId = recordInitiator.EventId;
                    patch.parameters = recordInitiator.AdditionalDetails;

                    if (recordInitiator.EventDateTime.HasValue)
                    {
                        patch.eventDateTime = recordInitiator.EventDateTime.Value;
                    }
                }
                else
                {
                    var filter = $"{PropName.ManagedSystemId} eq '{discoveryResult.SystemId}'" +
                                 $" and {HistoryRecordProps.CorrelationId} eq '{correlationId}'" +
                                 $" and {HistoryRecordProps.InitiatorName} ne null";

                    var opts = new List<QueryOption>
                    {
                        new FilterOption(filter)
                    };

                    // Parameters aren't among the requested attributes, so a patch built from a
                    // stored record carries none.
                    var record = await this.requestService.SearchFirstAsync(
                        GraphPath.ChangeRecords,
                        new[]
                        {
                            HistoryRecordProps.InitiatorName,
                            HistoryRecordProps.InitiatorId,
                            HistoryRecordProps.AuditLogId,
                            HistoryRecordProps.EventDateTime
                        },
                        opts);

                    if (record == null)
                    {
                        continue;
                    }

                    patch.initiatorId = record.Get<string>(HistoryRecordProps.InitiatorId);
                    patch.initiatorName = record.Get<string>(HistoryRecordProps.InitiatorName);
                    patch.auditLogId = record.Get<string>(HistoryRecordProps.AuditLogId);

                    // The stored time is read as DateTimeOffset and only its DateTime part is
                    // kept, dropping the offset.
                    if (record.Get(HistoryRecordProps.EventDateTime) is DateTimeOffset eventDateTime)
                    {
                        patch.eventDateTime = eventDateTime.DateTime;
                    }
                }

                // A source with a name but a null id is not copied, although UpdateInitiatorAsync
                // treats such an initiator as discovered.
                if (patch.initiatorId == null)
                {
                    continue;
                }

                // Every update in the group shares this one patch object as its Values, so all
                // records with this correlation id get identical fields and the discovered status.
                var updates = groupped.Select(item =>
                {
                    patch.Set(HistoryRecordProps.DiscoveryStatus, (int)discoveryStatus.discovered);

                    return new InitiatorUpdateItem
                    {
                        Id = item.RecordId,
                        Values = patch,
                        Matcher = item.Matcher
                    };
                }).ToArray();

                // Saved per group, so one batch call is made for each correlation id that found an
                // initiator.
                discoveryResult.UpdatedCount += await this.SaveUpdatesAsync(system.GetName(), updates);
            }
        }
    }
}

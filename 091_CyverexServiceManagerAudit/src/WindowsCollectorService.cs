/*
 * Collects Active Directory audit events from the Windows Security logs of a domain's controllers.
 * CollectAsync checks that the system is an AD domain and builds one EventConsumer.
 * CollectWindowsLogsAsync then finds the domain's controllers, minus configured exclusions, and
 * the domain credential, and works out which event text to ignore. Each controller's log is read
 * from a start point taken from the audit record already stored for that controller. Every
 * controller yields a CollectionResult, and ProcessFailuressAsync either reports partial failures
 * as warnings or throws when all of them failed. CheckAvailabilityAsync separately probes the
 * directory and the domain's auditEnabled flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Audit
{
    /// <summary>
    /// Acts as both the Windows collector and a generic event collector, and Type marks it as the
    /// windows audit log kind.
    /// </summary>
    public class WindowsCollectorService : IWindowsCollectorService, IEventCollectorService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IWindowsLogReader windowsLogReader;
        private readonly IReconcileService reconcileService;
        private readonly AuditSettings auditSettings;
        private readonly MatcherSettings matcherSettings;
        private readonly IDatabaseHealth databaseHealth;
        private readonly IAdSchemaLookup adSchemaLookup;

        public WindowsCollectorService(
             IRequestService requestService,
             IWindowsLogReader windowsLogReader,
             IReconcileService reconcileService,
             IDatabaseHealth databaseHealth,
             IOptions<AuditSettings> settings,
             IAdSchemaLookup adSchemaLookup,
             ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.windowsLogReader = windowsLogReader;
            this.reconcileService = reconcileService;
            this.databaseHealth = databaseHealth;
            // A null options wrapper falls back to default settings, so auditSettings is never
            // null; matcherSettings below is derived from it and must come after.
            auditSettings = settings?.Value ?? new AuditSettings();
            this.adSchemaLookup = adSchemaLookup;
            // The "AD" matcher settings supply ExcludedDnsAttributes; a null result is tolerated
            // by the null-conditional check in GetExcludedDnsEventsAsync.
            matcherSettings = auditSettings.GetMatcherSettings("AD");
        }

        public auditLogType Type => auditLogType.windows;

        public async Task<IEnumerable<CollectionResult>> CollectAsync(GraphObject system, IJobActionContext context, IAuditCounters counters)
        {
            // This guard also runs when system is null, and then no id is available for the error.
            if (system == null || !system.IsAdDomain())
                throw new UnavailableException(Errors.Common_UnableDetermineSystemId, system?.GetId());

            // Cancellation is checked before any remote request is made.
            context.ThrowIfCancellationRequested();
            counters.SetRecordTypes(AuditLogRecordType.ActiveDirectory);

            // One consumer is shared by every controller's read, including reads that run side by
            // side.
            var consumer = new EventConsumer(requestService, context, counters, reconcileService, databaseHealth, logger);
            var documents = await CollectWindowsLogsAsync(system, consumer, context);

            // Failure processing only sees a nonempty list: on an empty one All returns true and
            // the method would go on to call First on an empty sequence.
            if (documents.Any())
                documents = await ProcessFailuressAsync(documents, context);
            else
                logger.Info("No AD logs collected from " + system.GetObjectName());

            return documents;
        }

        public async Task CheckAvailabilityAsync(GraphObject system, IJobActionContext context)
        {
            // Systems that are null or not AD domains pass the check without error.
            if (system == null || !system.IsAdDomain())
                return;

            //otherwise check AD directory availability
            try
            {
                var path = GraphPath.BuildAdEntity(system.Get<string>("forestName"), system.GetId(), "directoryObjects");

                // The one-row search only proves the directory answers; its result is discarded.
                await requestService.SearchFirstAsync(path, new[] { "id" }, null, ExecutionFlow.High);
            }
            catch (Exception ex)
            {
                // Any failure of the probe becomes an UnavailableException carrying the original
                // message text.
                throw new UnavailableException(string.Format(Errors.Audit_ActiveDirectoryAvailabilityFailed, ex.Message));
            }

            // The auditEnabled flag is read only after the directory probe has succeeded.
            var result = await requestService
                .GetAsync(system.GetObjectPath(), new[] { "auditEnabled" }, default, ExecutionFlow.High);

            if (!result.Get<bool>("auditEnabled"))
                throw new UnavailableException(Errors.Audit_NotEnabled, system.GetName());
        }

        private async Task<IEnumerable<CollectionResult>> CollectWindowsLogsAsync(GraphObject domain, IEventConsumer eventConsumer, IJobActionContext context)
        {
            var actionConfig = context.GetConfig<activeDirectoryLogCollectionAction>();
            // With no controllers the method returns an empty array, which CollectAsync then logs
            // as "No AD logs collected".
            var dcs = await GetDomainControllersAsync(domain.GetId(), actionConfig, context);
            if (dcs.Any() == false)
            {
                logger.Warn("AD audit: No domain controllers determined for domain " + domain.GetObjectName());
                return Array.Empty<CollectionResult>();
            }

            // The credential is fetched once and shared by all controller reads.
            var cred = await GetDomainCredenialAsync(domain.GetId());

            if (logger.IsDebugEnabled)
            {
                var dcNames = string.Join(", ", dcs.Select(dc => dc.GetObjectName()));
                logger.Debug($"Reading AD logs from {dcs.Count} controllers: {dcNames}");
            }

            // The progress message is reported only when more than one controller will be read.
            if (dcs.Count > 1)
                await context.Messages.ReportAsync(Messages.Audit_CollectingControllersCount, dcs.Count);

            context.ThrowIfCancellationRequested();

            // Stays null when no identifiers are configured; the per-controller method then
            // defaults to event 4662.
            var eventIds = actionConfig.eventIdentifiers?.Select(a => (long)a);
            var ignoredEvents = actionConfig.ignoredEvents ?? Array.Empty<string>();

            // Exclude specification
            if ((actionConfig.excludedAttributes?.Any()).GetValueOrDefault())
            {
                var excludedEvents = actionConfig.excludedAttributes.Select(a => GetAttributeInternalName(a)).Where(a => a != null).ToArray();
                ignoredEvents = ignoredEvents.Union(excludedEvents).ToArray();
            }

            var excludedDnsEvents = await GetExcludedDnsEventsAsync(domain);
            if (excludedDnsEvents != null && excludedDnsEvents.Any())
            {
                ignoredEvents = ignoredEvents.Union(excludedDnsEvents).ToArray();
            }

            // PartitionAsync runs the per-controller reads with the configured parallelismDegree;
            // each read catches its own exceptions, so one controller's failure becomes a failed
            // result and does not end the others.
            var logs = await dcs.PartitionAsync(actionConfig.parallelismDegree, machine =>
                    CollectWindowsMachineLogsAsync(machine, cred, eventConsumer, context, eventIds, ignoredEvents, actionConfig.cleanupStaleSessions)
                );

            return logs.ToList();

            // DNS attributes are ignored only if the matcher lists some, the domain is not itself
            // a DNS zone partition, and no enabled DNS zone partition exists in its forest; a
            // domain named "DomainDnsZones.x" therefore keeps its DNS events.
            async Task<IEnumerable<string>> GetExcludedDnsEventsAsync(GraphObject domainObject)
            {
                //Determine if DNS events collection should be excluded
                if (matcherSettings?.ExcludedDnsAttributes?.Length > 0
                    && !IsDnsPartition(domainObject)
                    && !await HasDnsManagedPatitiondAsync(domainObject.Get<string>("forestId")))
                {
                    var result = matcherSettings.ExcludedDnsAttributes
                        .Select(a => GetAttributeInternalName(a))
                        .Where(a => a != null)
                        .ToArray();

                    // The log shows the configured attribute names, not the GUID strings that are
                    // returned.
                    logger.Debug("Exclude DNS attributes: " + string.Join(",", matcherSettings.ExcludedDnsAttributes));
                    return result;
                }

                return Enumerable.Empty<string>();

                bool IsDnsPartition(GraphObject partition)
                {
                    var partitionName = partition.Get<string>("name");
                    return !string.IsNullOrEmpty(partitionName)
                        && (partitionName.StartsWith("DomainDnsZones.") || partitionName.StartsWith("ForestDnsZones."));
                }

                async Task<bool> HasDnsManagedPatitiondAsync(string forestId)
                {
                    // Single quotes in the forest id are doubled so the value stays inside the
                    // quoted filter literal.
                    var filter = "disabled eq false "
                                    + " and ( startsWith(name, 'DomainDnsZones.') or startsWith(name, 'ForestDnsZones.') )";
                    // Without a forest id the search is not narrowed to one forest.
                    if (!string.IsNullOrEmpty(forestId))
                        filter += $"and {nameof(forestId)} eq '{forestId.Replace("'", "''")}'";

                    var query = new QueryOption[] { new FilterOption(filter) };

                    var result = await requestService.SearchAllAsync(GraphPath.Domains, new[] { "name" }, query, ExecutionFlow.Consistent);

                    // A null search result counts as no DNS partition.
                    return result?.Any() ?? false;
                }
            }

        }

        /// <summary>
        /// Returns the property's schema GUID as a string, or null when the lookup knows no GUID;
        /// every caller filters out the nulls.
        /// </summary>
        private string GetAttributeInternalName(string attributeName)
        {
            var schemaGuid = adSchemaLookup.GetPropertySchemaGuid(attributeName);
            if (!schemaGuid.HasValue)
                return null;

            return schemaGuid.GetValueOrDefault().ToString();
        }

        private async Task<CollectionResult> CollectWindowsMachineLogsAsync(GraphObject machine,
                                                                  System.Net.NetworkCredential cred,
                                                                  IEventConsumer consumer,
                                                                  IJobActionContext context,
                                                                  IEnumerable<long> eventIds,
                                                                  IEnumerable<string> ignoredText,
                                                                  bool cleanupStaleSessions)
        {
            try
            {
                // The last stored event is looked up by the controller's invocation id, with
                // quotes doubled for the filter.
                var lastEventParameters = await GetLastEventAsync($"(sourceId eq '{machine.GetInvocationId()?.Replace("'", "''")}')");

                // With no configured identifiers only event 4662 is read.
                if (eventIds == null || !eventIds.Any())
                    eventIds = new[] { 4662L };

                // Reads the "Security" log, resuming from the time and original id of the last
                // stored event.
                return await windowsLogReader.ReadLogsAsync(consumer, context, machine, cred,
                                                       lastEventParameters.timeCreated,
                                                       lastEventParameters.id,
                                                       "Security",
                                                       eventIds,
                                                       ignoredText,
                                                       cleanupStaleSessions);
            }
            catch (Exception e)
            {
                // Errors are logged and returned inside the result so ProcessFailuressAsync can
                // decide whether the whole collection fails.
                logger.Error("Failed to collect AD logs from " + machine.GetObjectName(), e);
                return new CollectionResult { SourceName = machine.GetObjectName(), Error = e };
            }
        }

        /// <summary>
        /// Returns where reading should resume: the stored record's activityDateTime and
        /// originalId, or, if none is found, now minus AuditRetentionPeriod with id 0; with a
        /// 30-day retention reading starts 30 days back.
        /// </summary>
        private async Task<(DateTime timeCreated, ulong id)> GetLastEventAsync(string filter)
        {
            var options = new QueryOption[] { new OrderOption("activityDateTime", false), new FilterOption(filter) };
            var lastEvent = await requestService.SearchFirstAsync(GraphPath.AuditLog, new[] { "activityDateTime", "originalId" }, options, ExecutionFlow.Consistent);

            ulong id = 0;
            var timeCreated = DateTimeOffset.UtcNow - auditSettings.AuditRetentionPeriod;

            if (lastEvent != null)
            {
                // A record without activityDateTime keeps the retention-based start time.
                timeCreated = lastEvent.Get<DateTimeOffset>("activityDateTime", timeCreated);
                // An originalId that does not parse leaves id at 0, since TryParse sets its output
                // to zero on failure.
                ulong.TryParse(lastEvent.Get<string>("originalId", string.Empty), out id);
            }

            // The start time is handed on as a UTC DateTime.
            return (timeCreated.UtcDateTime, id);
        }

        private async Task<System.Net.NetworkCredential> GetDomainCredenialAsync(string domainId)
        {
            // The credential comes from the domain's "credential" child, using its name and
            // password properties.
            var result = await requestService.GetAsync(new[] { GraphPath.Domains, domainId, "credential" }, new[] { "name", "password" }, null, ExecutionFlow.High);
            return new System.Net.NetworkCredential(result.GetName(), result.Get<string>("password"));
        }

        private async Task<IList<GraphObject>> GetDomainControllersAsync(string domainId, activeDirectoryLogCollectionAction action, IJobActionContext context)
        {
            string[] selectProperties = { "id", "name", "objectName", "invocationId",
                                          "objectPath", "computerSid"};

            var dcs = await requestService
                .SearchAllAsync(GraphPath.Build(GraphPath.Domains, domainId, "controllers"), selectProperties, null, ExecutionFlow.High);

            // With no exclusions configured the controller list is returned unfiltered.
            if (action == null || action.excludedControllers == null || !action.excludedControllers.Any())
                return dcs;

            var actualDcs = new List<GraphObject>();

            foreach (var dc in dcs)
            {
                // An entry matches a controller name exactly, ignoring case, or, if it has no dot,
                // as the label before the first dot; "DC01" excludes "dc01.corp.local", while
                // "DC01.corp" excludes only that exact name.
                var skip = action.excludedControllers.Any(e =>
                {
                    var name = dc.GetName();
                    return e != null
                        && (name.Equals(e, StringComparison.OrdinalIgnoreCase) || (!e.Contains(".") && name.StartsWith(e + ".", StringComparison.OrdinalIgnoreCase)));
                });

                // Each skipped controller is reported so the job output shows why its events are
                // missing.
                if (skip)
                    await context.Messages.ReportAsync(Messages.Audit_SkipControllerEvents, dc.GetName());
                else
                    actualDcs.Add(dc);
            }

            return actualDcs;
        }

        private async Task<IEnumerable<CollectionResult>> ProcessFailuressAsync(IEnumerable<CollectionResult> results, IJobActionContext context)
        {
            // When at least one controller succeeded, each failure becomes a warning and all
            // results, failed ones included, are returned.
            if (results.All(r => r.IsFailed) == false)
            {
                foreach (var failed in results.Where(r => r.IsFailed))
                    await context.Messages.ReportWarningAsync(Messages.Audit_CollectingControllerFailed, failed.SourceName, failed.Error.Message);

                return results;
            }

            // A single failed controller has its own exception rethrown, which replaces that
            // exception's stack trace.
            if (results.Count() == 1)
                throw results.First().Error;

            // Distinct error messages are joined one per line for the combined exception.
            var errors = string.Join("\r\n", results.Select(a => a.Error?.Message).Where(a => a != null).Distinct());

            var destinationFailures = results.Select(a => a.Error).OfType<DestinationUnreachableException>();
            // Only when every error is a DestinationUnreachableException is that type thrown, with
            // the category, reason and native code of the first one.
            if (destinationFailures.Count() == results.Count())
                throw new DestinationUnreachableException(errors, destinationFailures.First().Category, destinationFailures.First().Reason, null, destinationFailures.First().NativeErrorCode);

            // Any other mix of failures becomes a GoneException naming every source and carrying
            // the joined messages.
            throw new GoneException(Errors.Audit_WindowsLogsCollectionFailed, string.Join(", ", results.Select(r => r.SourceName)), errors);
        }
    }
}

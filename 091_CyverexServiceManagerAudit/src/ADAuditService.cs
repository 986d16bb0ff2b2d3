/*
 * Finds who initiated Active Directory change records by matching each record against audit logs
 * through the log matcher the factory returns for "AD". It also fills in missing
 * originating-system data by copying it from another change record with the same correlation id.
 * InitialCheckAsync picks the records with no originating system id and correlates them one at a
 * time. DiscoverInitiatorsAsync writes an outcome for each record into the shared DiscoveryResult,
 * and GetRelatedEventsAsync returns one match per change record that shares a correlation id.
 * Queries go through the request service, and single quotes in string values are doubled.
 */
using Ensure.That;

using log4net;

using Cyverex.ServiceManager.ActiveDirectory;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit
{
    public class AdAuditService: IAdAuditService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly ILogMatcher logMatcher;

        public AdAuditService(IFactory<ILogMatcher> matcherFactory,
            IRequestService requestService,
            ILog logger)
        {
            this.logger = logger;
            // The matcher is resolved once here and used for all matching in this service.
            this.logMatcher = matcherFactory.GetInstance("AD");
            this.requestService = requestService;
        }

        public async Task InitialCheckAsync(GraphObject domain, IEnumerable<GraphObject> records, bool correlate)
        {
            // The query is lazy, so Any and the foreach each enumerate records; correlation is
            // awaited for one record at a time.
            var unknowRecords = records.Where(item => string.IsNullOrEmpty(item.GetOriginatingSystemId()));
            if (unknowRecords.Any())
                foreach (var record in unknowRecords)
                    await CorrelateAsync(record);
        }

        public Task DiscoverInitiatorsAsync(IJobActionContext context, IList<GraphObject> records, DiscoveryResult result)
        {
            return DiscoverWindowsInitiatorsAsync(context, records, result);
        }

        public async Task<IEnumerable<EventSearchResult>> GetRelatedEventsAsync(GraphObject record, DiscoveryResult discoveryResult)
        {
            IEnumerable<GraphObject> records;
            var correlationId = record.Get<string>(HistoryRecordProps.CorrelationId);
            // With no correlation id, only the record itself is matched, so the result has exactly
            // one entry.
            if (!string.IsNullOrEmpty(correlationId))
            {
                // Doubling quotes turns a value such as O'Neil into O''Neil, so the string literal
                // in the filter stays closed.
                var searchOptions = new FilterOption($"{AuditLogProps.CorrelationId} eq '{correlationId.Replace("'", "''")}'");
                records = await requestService.SearchAllAsync(GraphPath.ChangeRecords, options: new QueryOption[] { searchOptions });
            }
            else
            {
                records = new[] { record };
            }

            var result = new List<EventSearchResult>();
            // Every record gets a result, whether it matched or not, in the order returned by the
            // search.
            foreach(var t in records)
                result.Add(await this.logMatcher.MatchAsync(t, discoveryResult, false));

            return result;
        }

        private async Task DiscoverWindowsInitiatorsAsync(IJobActionContext context, IList<GraphObject> records, DiscoveryResult discoveryResult)
        {
            foreach (var record in records)
            {
                // With a null context no cancellation is checked; otherwise cancellation is
                // checked before each record.
                context?.ThrowIfCancellationRequested();
                // Generated records get an empty initiator and are never matched against logs.
                if (record.IsGeneratedKind())
                {
                    discoveryResult.SetEmptyInitiator(record);
                    continue;
                }

                try
                {
                    var initiator = await logMatcher.MatchAsync(record, discoveryResult, false);
                    if (initiator.Matched)
                    {
                        // The matcher's name is stored with the matched event so it can later be
                        // traced to its source.
                        discoveryResult.SetMatchedLog(record, initiator.PrimaryEvent, logMatcher.Name);
                        continue;
                    }

                    await discoveryResult.MarkUnmatchedRecordAsync(record);
                }
                catch (Exception e)
                {
                    // Errors are logged per record and the loop goes on, so a failing record gets
                    // no outcome in this pass.
                    logger.Error($"Failed to discover AD initiator. Record: {record}", e);
                }
            }
        }

        /// <summary>
        /// Copies the audit time and originating system from another change record with the same
        /// managed system and correlation id; a record with no correlation id is left unchanged.
        /// </summary>
        private async Task CorrelateAsync(GraphObject record)
        {
            var correlationId = record.Get<string>(AuditLogProps.CorrelationId);
            if (correlationId is null)
                return;

            // Only records that already have an originating system id can be used as a source, so
            // an uncorrelated record never matches another uncorrelated one.
            var correlationExp = $"{PropName.ManagedSystemId} eq '{record.GetManagedSystemId()?.Replace("'", "''")}' " +
                                $"and {HistoryRecordProps.CorrelationId} eq '{correlationId.Replace("'", "''")}' " +
                                $"and {HistoryRecordProps.OriginatingSystemId} ne null";
            var correlationOptions = new FilterOption(correlationExp);

            // Only the first hit is used, and only the two attributes that are copied are fetched.
            var metaInfo = await requestService.SearchFirstAsync(GraphPath.ChangeRecords, 
                attributes: new[] { HistoryRecordProps.AuditDateTime, HistoryRecordProps.OriginatingSystemId },
                options: new QueryOption[] { correlationOptions });

            if (metaInfo is not null)
            {
                // The check skips building this long message when debug logging is off.
                if (logger.IsDebugEnabled)
                    logger.Debug($"AD meta correlated. Time: {metaInfo.Get<DateTime>(HistoryRecordProps.AuditDateTime)}" +
                        $" DC: {metaInfo.GetOriginatingSystemId()}" +
                        $" Object: {record.GetObjectName()} ID: {record.GetOriginalId()}" +
                        $" Props: {string.Join(", ", record.GetModifiedProps())}" +
                        $" Type: {record.GetChangeType()}");

                // When no source record is found, the record keeps its original values.
                record.Set(HistoryRecordProps.AuditDateTime, metaInfo.Get<DateTime>(HistoryRecordProps.AuditDateTime));
                record.Set(HistoryRecordProps.OriginatingSystemId, metaInfo.GetOriginatingSystemId());
            }

        }
    }
}

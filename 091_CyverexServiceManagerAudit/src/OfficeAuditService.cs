/*
 * Finds the initiator of change records by running three log matchers, resolved in the order
 * AzureAD, Teams, EXO, over each record and collecting their results in a per-record list.
 * DiscoverInitiatorsAsync stores the last matched result for each record on the DiscoveryResult,
 * or marks the record unmatched. GetRelatedEventsAsync instead asks every eligible matcher to
 * match all records that share a correlation id. InvokeMatcherAsync lets each matcher see what
 * earlier matchers found, so the matcher order decides which match wins and when an earlier
 * principal match is dropped. Matcher failures are logged and do not stop the other matchers or
 * records.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Options;
using log4net;

namespace Cyverex.ServiceManager.Audit
{
    public class OfficeAuditService : IOfficeAuditService
    {
        private readonly ILog logger;
        private readonly ILogMatcher[] matchers;
        private readonly IRequestService requestService;
        private readonly IAzureResourceMatcher azureResourceMatcher;
        private readonly ITimeService timeService;

        public OfficeAuditService(ITimeService timeService, IRequestService requestService,
                                  IFactory<ILogMatcher> matcherFactory,
                                  IOptions<AuditSettings> settings, IAzureResourceMatcher azureResourceMatcher,
                                  ILog logger)
        {
            this.requestService = requestService;
            this.azureResourceMatcher = azureResourceMatcher;
            this.logger = logger;
            this.timeService = timeService;
            // The names are resolved once here, so the factory must know all three. The order is
            // significant: matches are appended in this order, and the latest match becomes the
            // chosen initiator.
            matchers = new[]
                       {
                           matcherFactory.GetInstance("AzureAD"),
                           matcherFactory.GetInstance("Teams"),
                           matcherFactory.GetInstance("EXO")
                       };
        }

        public async Task DiscoverInitiatorsAsync(IJobActionContext context, IList<GraphObject> records,
                                                  DiscoveryResult discoveryResult)
        {
            // An empty list returns at once without touching discoveryResult.
            if (!records.Any())
            {
                return;
            }

            foreach (var i in records)
            {
                // Generated records get an empty initiator and are never passed to the matchers.
                if (i.IsGeneratedKind())
                {
                    discoveryResult.SetEmptyInitiator(i);
                    continue;
                }

                var searchResults = await MatchRecordAsync(i, discoveryResult);

                // Matchers append their matches in order, so the last matched entry comes from the
                // latest matcher that succeeded. For example, if both AzureAD and EXO match, the
                // EXO result is stored.
                var last = searchResults.LastOrDefault(r => r.Matched);
                if (last != null)
                {
                    discoveryResult.SetMatchedLog(i, last.PrimaryEvent, last.Matcher);
                }
                else
                {
                    logger.Debug($"No match. Name: {i.GetObjectName()} Type: {i.GetNestedType()} " +
                                 $"Collected: {i.Get("auditDateTime")}");
                    // Reached when every matcher was skipped, failed or found nothing, or when a
                    // principal match was suppressed in InvokeMatcherAsync.
                    await discoveryResult.MarkUnmatchedRecordAsync(i);
                }
            }
        }

        public async Task InitialCheckAsync(GraphObject tenant, IEnumerable<GraphObject> records, bool correlate)
        {
            foreach (var record in records)
            {
                // Records are checked one at a time; an exception from the resource matcher ends
                // the loop and reaches the caller.
                await azureResourceMatcher.InitialCheckAsync(record);
            }
        }

        public async Task<IEnumerable<EventSearchResult>> GetRelatedEventsAsync(GraphObject record,
                                                     DiscoveryResult result)
        {
            IEnumerable<GraphObject> recordsToDiscover;

            // With a correlation id, every change record that shares it is fetched and matched, so
            // events for the whole correlated change are returned.
            var correlationId = record.Get<string?>("correlationId", null);
            if (!string.IsNullOrEmpty(correlationId))
            {
                // Single quotes are doubled to escape them inside the OData string literal; for
                // example, id a'b becomes correlationId eq 'a''b'.
                var filterValue = $"correlationId eq '{correlationId.Replace("'", "''")}'";
                var filter = new FilterOption(filterValue);
                recordsToDiscover = await requestService.SearchAllAsync(GraphPath.ChangeRecords, null,
                    new[]
                    {
                        filter
                    });
            }
            else
            {
                // Without a correlation id, only the given record is matched.
                recordsToDiscover = new []{record};
            }

            var searchResults = new List<EventSearchResult>();

            foreach (var graphObject in recordsToDiscover)
            {
                // collectAll is true here, so each matcher whose start offset has passed is asked
                // to match and the suppression branch is skipped. Results from all records are
                // concatenated.
                var subresult = await MatchRecordAsync(graphObject, result, true);
                searchResults.AddRange(subresult);
            }

            return searchResults;
        }

        private async Task<List<EventSearchResult>> MatchRecordAsync(GraphObject record,
                                                     DiscoveryResult discoveryResult, bool collectAll = false)
        {
            // Shared by all matchers for this record: each InvokeMatcherAsync call reads the last
            // match in it and may add or remove entries.
            var collected = new List<EventSearchResult>();

            foreach (var matcher in matchers)
            {
                try
                {
                    await InvokeMatcherAsync(matcher, collected, record, discoveryResult, collectAll);
                }
                catch (Exception e)
                {
                    logger.Error($"Failed to discover M365 initiator. Record: {record} Matcher: {matcher.Name}", e);
                }
            }

            return collected;
        }

        private async Task InvokeMatcherAsync(ILogMatcher matcher, List<EventSearchResult> collected,
                                              GraphObject record, DiscoveryResult discoveryResult, bool collectAll)
        {
            // A zero offset turns the age check off. Otherwise this matcher skips records younger
            // than the offset; with a 15 minute offset, a record created 10 minutes ago gets no
            // search from it.
            if (matcher.Settings.AuditStartOffset != default)
            {
                var createdDateTime = record.Get<DateTime>("createdDateTime");
                if (DateTime.UtcNow - createdDateTime < matcher.Settings.AuditStartOffset)
                {
                    return;
                }
            }

            // Empty is used when no earlier matcher matched, so IsSystemEvent receives a non-null
            // result.
            var lastMatchResult = GetLastMatchedResult(collected) ?? EventSearchResult.Empty;

            // The search runs when collecting everything, when nothing matched yet and this
            // matcher can handle the record, or when this matcher treats the earlier match as a
            // system event. Because && binds tighter than ||, CanHandleAsync is awaited only when
            // collectAll is false and no earlier match exists.
            try
            {
                //Exchange Administrator event almost always has a system initiator
                var overridePrincipal = matcher.IsSystemEvent(lastMatchResult);

                //Check if to search
                if (collectAll || !lastMatchResult.Matched && await matcher.CanHandleAsync(record) || overridePrincipal)
                {
                    var result = await matcher.MatchAsync(record, discoveryResult, overridePrincipal);
                    if (result.Matched)
                    {
                        LogMatch(result, record, overridePrincipal ? $"{matcher.Name} [override]" : matcher.Name);
                        // A successful match is appended after any earlier one, making it the last
                        // match and so the initiator DiscoverInitiatorsAsync keeps.
                        AddMatchedResult(collected, result);
                        return;
                    }

                    //Don't discover M365 to avoid correlation errors
                    //OR supress and retry later
                    if (!collectAll && overridePrincipal)
                    {
                        //Verify if timeout
                        var timeout = false;
                        // Timeout is considered only when an earlier primary event exists and the
                        // discovery result is not a search; otherwise timeout stays false and the
                        // suppression branch runs.
                        if (lastMatchResult.PrimaryEvent != null && !discoveryResult.Search)
                        {
                            // Example: with a SystemEventDelay of 5 minutes, an earlier event
                            // created 8 minutes ago times out and is kept as the initiator, while
                            // one created 2 minutes ago is removed.
                            var offset = DateTime.UtcNow - lastMatchResult.PrimaryEvent.Get<DateTime>("createdDateTime");
                            //Only suppress principal if delay is within limit to avoid stale wait.
                            //OTherwise accept initiator of generated activity i.e. no event match
                            timeout = offset > matcher.Settings.SystemEventDelay;
                        }

                        var last = lastMatchResult.PrimaryEvent?.ToDerivedType<auditLogEvent>(null);
                        if (timeout)
                        {
                            logger.Debug($"{matcher.Name} audit: Giving up principal match delay. Event: {last}");
                        }
                        else
                        {
                            logger.Debug($"{matcher.Name} audit: Suppressing principal event {last}");
                            // After the earlier match and the record's unmatched entry are
                            // dropped, DiscoverInitiatorsAsync finds no match for this record
                            // unless a later matcher matches.
                            RemoveMatchedResult(collected, lastMatchResult);
                            await discoveryResult.RemoveUnmatchedRecordAsync(record);
                        }
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // A failing matcher is logged as a warning, and the next matcher still runs with
                // the same collected list.
                logger.Warn($"Matcher failed. Name: {matcher.Name}", e);
            }
        }

        private static EventSearchResult? AddMatchedResult(List<EventSearchResult> collected,
                                                           EventSearchResult last)
        {
            // Null, unmatched and already collected results are ignored and null is returned;
            // Contains relies on the result type's equality.
            if (last != null && last.Matched && !collected.Contains(last))
            {
                collected.Add(last);
                return last;
            }

            return null;
        }

        private static void RemoveMatchedResult(List<EventSearchResult> collected,
                                                EventSearchResult last)
        {
            collected.Remove(last);
        }

        private static EventSearchResult GetLastMatchedResult(List<EventSearchResult> collected)
        {
            // Returns null when nothing matched; InvokeMatcherAsync replaces that with
            // EventSearchResult.Empty.
            return collected.LastOrDefault(i => i.Matched);
        }

        private void LogMatch(EventSearchResult searchResult, GraphObject record, string matcher)
        {
            // The derived-type conversions happen only when debug logging is on and the result
            // matched.
            if (searchResult.Matched && logger.IsDebugEnabled)
            {
                var history = record.ToDerivedType<historyRecord>();
                var eventLog = searchResult.PrimaryEvent.ToDerivedType<auditLogEvent>();

                logger.Debug($"Matcher: {matcher} Record: {history} Event: {eventLog}");
            }
        }

        private async Task CheckClockAsync(IJobActionContext context)
        {
            try
            {
                logger.Info("Checking if system clock is in sync");
                var offset = await timeService.GetCorrectionOffsetAsync(context.CancellationToken);
                // Offsets are compared as absolute whole seconds, truncated. For example, -45.7 s
                // becomes 45, which is both logged and reported as a warning, while 1.9 s becomes
                // 1 and is not logged.
                var offsetSeconds = (int)Math.Abs(offset.TotalSeconds);
                if (offsetSeconds > 1)
                {
                    logger.Info($"System clock out of sync. Offset: {offset}");
                }
                if (offsetSeconds > 30)
                {
                    // The warning carries the current system time and that time corrected by the
                    // offset.
                    var systemTime = timeService.GetSystemTime();
                    await
                        context.Messages.ReportWarningAsync(Messages.Audit_ClockOutOfSync,
                                                            systemTime, systemTime + offset);
                }
            }
            catch (Exception e)
            {
                // Failures of the clock check are only logged.
                logger.Warn("Failed to check syste clock", e);
            }
        }
    }
}

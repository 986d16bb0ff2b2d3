/*
 * Matches a changed graph record to the audit log events that produced it. MatchAsync first
 * searches the audit log for events that target the record's original id inside a time window
 * around the record's audit and creation times. If nothing matches, it repeats the search for each
 * id reached through the record's modified link properties and stops at the first match. The
 * BuildLogFilter overloads build the filter strings, SearchLogsAsync runs them, and
 * MatchByLogsAsync narrows several hits down to one primary event. Settings are read once in the
 * constructor under the matcher's Name and are shared by every search and by the protected helpers
 * derived matchers reuse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit
{
    public class DefaultLogMatcher : ILogMatcher
    {
        protected readonly ILog logger;
        protected readonly IRequestService requestService;
        protected readonly Provider.Contracts.Query.IQueryFactory queryFactory;
        protected readonly IAnnotationLookup annotationLookup;
        private readonly ILinkLookupService linkLookupService;
        /// <summary>
        /// Reusable change-type filter clauses, each built from the change-type property name and
        /// one change type value, so the property name stays in step with historyRecord.
        /// </summary>
        protected string ModifiedFilter = $"{nameof(historyRecord.changeType)} eq '{objectChangeType.modified}'";
        protected string DeletedFilter = $"{nameof(historyRecord.changeType)} eq '{objectChangeType.deleted}'";
        protected string CreatedFilter = $"{nameof(historyRecord.changeType)} eq '{objectChangeType.created}'";
        protected string UndeletedFilter = $"{nameof(historyRecord.changeType)} eq '{objectChangeType.undeleted}'";

        protected string NullLinkFilter = $"linkedTargetId eq null";

        public DefaultLogMatcher(
            ILinkLookupService linkLookupService,
            IRequestService requestService,
            IOptions<AuditSettings> settings,
            Provider.Contracts.Query.IQueryFactory queryFactory,
            IAnnotationLookup annotationLookup,
            ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.linkLookupService = linkLookupService;
            this.queryFactory = queryFactory;
            this.annotationLookup = annotationLookup;
            // Name is virtual, so a derived matcher that overrides it reads its own settings
            // section here. The resulting Settings object supplies the offsets, multipliers and
            // candidate limit for every search below.
            Settings = settings.Value?.GetMatcherSettings(Name);
        }

        public virtual string Name => "Default";

        public MatcherSettings Settings { get; private set; }

        /// <summary>
        /// Tries the record's own original id first, using the default offsets from Settings. A
        /// link-based match is only attempted when that direct search is not Matched. The forced
        /// flag and discoveryResult are not used by this default implementation.
        /// </summary>
        public virtual async Task<EventSearchResult> MatchAsync(GraphObject record, DiscoveryResult discoveryResult, bool forced = false)
        {
            string logFilter = BuildLogFilter(
                record,
                record.GetManagedSystemId(),
                new[] { record.GetOriginalId() });

            EventSearchResult result = await MatchByLogsAsync(record, logFilter);
            if (result.Matched)
            {
                return result;
            }

            return await MatchByLinksAsync(
                record,
                linkId =>
                {
                    return BuildLogFilter(
                        record,
                        record.GetManagedSystemId(),
                        new[] { linkId });
                });
        }

        /// <summary>
        /// True once the frame's offset has grown to at least the settings frame scaled by the
        /// maximum multiplier, which is the widest window IncreaseFrameAsync is meant to reach.
        /// </summary>
        protected bool IsMaxFrameReached(TimeFrame frame)
        {
            return frame.Offset >= new TimeFrame(Settings)
                .WithMaxMultiplier()
                .Offset;
        }

        protected bool IsMaxExternalFrameReached(TimeFrame frame)
        {
            return frame.Offset >= new TimeFrame(Settings)
                .WithExternalMultiplier()
                .Offset;
        }

        /// <summary>
        /// Returns zero when discoveryResult holds no unmatched entry for the record, which is the
        /// case on its first match attempt.
        /// </summary>
        protected async Task<int> GetMatchAttemptsAsync(GraphObject record, DiscoveryResult discoveryResult)
        {
            RecordMatchInfo matchState = await discoveryResult.GetUnmatchedRecordAsync(record);
            return matchState == null ? 0 : matchState.Attempts;
        }

        /// <summary>
        /// For Rediscover and Search operations the frame jumps straight to the full
        /// MaxFrameMultiplier, with no attempt history. For other operations, null means "do not
        /// widen", either because the record has no unmatched entry or because it has not yet been
        /// pending long enough.
        /// </summary>
        protected async Task<TimeFrame> IncreaseFrameAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            if (discoveryResult.Operation
                is DiscoveryOperation.Rediscover
                or DiscoveryOperation.Search)
            {
                var multFrame = frame
                    .Multiply(Settings.MaxFrameMultiplier);

                return multFrame;
            }

            RecordMatchInfo matchState = await discoveryResult.GetUnmatchedRecordAsync(record);
            if (matchState == null)
            {
                return null;
            }

            // Math.Max keeps the multiplier at least 1, so a zero or negative setting never
            // shrinks or inverts the window.
            int maxMultiplier = Math.Max(1, Settings.MaxFrameMultiplier);
            TimeSpan matchDuration = DateTime.UtcNow - matchState.FirstRunTime;
            // Widening waits until the record has been unmatched for longer than the fully widened
            // offset. For example, with a 10 minute offset and a multiplier of 5, a record first
            // seen 30 minutes ago gets null, because 50 minutes is at least 30.
            if (new TimeSpan(frame.Offset.Ticks * maxMultiplier) >= matchDuration)
            {
                return null;
            }

            // The multiplier grows linearly from 1 and reaches the maximum after 10 attempts. With
            // a maximum of 5 and 3 attempts, it is 1 + 3 * 4 / 10 = 2.2. Math.Min caps it at 5
            // from the tenth attempt on.
            double mult = 1 + matchState.Attempts * (maxMultiplier - 1.0) / 10;
            frame = frame.Multiply(Math.Min(mult, maxMultiplier));

            if (logger.IsDebugEnabled)
            {
                logger.Debug($"{Name} audit: increasing window to {frame.LowOffset}-{frame.UpperOffset}. Record: {record.ToDerivedType<historyRecord>()}");
            }

            return frame;
        }

        public virtual Task<bool> CanHandleAsync(GraphObject record)
        {
            return Task.FromResult(true);
        }

        public virtual bool IsSystemEvent(EventSearchResult matchResult)
        {
            return false;
        }

        /// <summary>
        /// A change counts as system-made only when at least one property was modified and every
        /// modified property is annotated as a system change for the record's nested type. An empty
        /// or null property list returns false.
        /// </summary>
        protected bool IsSystemChange(GraphObject record)
        {
            string[] props = record.GetModifiedProps();
            string objType = record.GetNestedType();

            return props != null &&
                props.Any() &&
                props.All(a => annotationLookup.IsSystemChange(objType, a));
        }

        /// <summary>
        /// Builds a synthetic event for changes made by the system itself rather than found in the
        /// log. It carries an all-zero id, and its initiator comes from the discovery result,
        /// falling back to a fixed tenant type string when SystemType is null.
        /// </summary>
        protected EventSearchResult AllocateSystemChange(DiscoveryResult discoveryResult, GraphObject record)
        {
            var event1 = new EventSearchResult()
            {
                Matcher = Name,
                Filter = null,
            };

            var auditEvent = new auditLogEvent()
            {
                id = Guid.Empty.ToString(),
                initiatorType = discoveryResult.SystemType ?? "microsoft.graph.msGraphTenant",
                initiatorId = discoveryResult.SystemId,
                initiatorName = discoveryResult.SystemName,
            };

            event1.PrimaryEvent = auditEvent;
            event1.SelectedEvents = new[] { auditEvent };

            // The activity time is only set when eventDateTime is a DateTimeOffset. DateTime takes
            // its clock time and drops the offset, and any other type leaves activityDateTime
            // unset.
            object v = record.Get("eventDateTime");
            if (v is DateTimeOffset)
            {
                DateTimeOffset createDate = (DateTimeOffset)v;
                auditEvent.activityDateTime = createDate.DateTime;
            }

            return event1;
        }

        /// <summary>
        /// Runs the search, then narrows SelectedEvents to one PrimaryEvent. SelectedEvents keeps
        /// every hit from the search, and only PrimaryEvent reflects the narrowing. When no event
        /// survives filtering, the result is returned with PrimaryEvent left unset.
        /// </summary>
        protected virtual async Task<EventSearchResult> MatchByLogsAsync(
            GraphObject record,
            string filter,
            bool noPrincipals = false,
            Func<IEnumerable<GraphObject>, IEnumerable<GraphObject>> postFilter = null)
        {
            EventSearchResult result = await SearchLogsAsync(filter);

            if (!result.SelectedEvents.Any())
            {
                return result;
            }

            DateTime creationTime = record.Get(
                nameof(historyRecord.createdDateTime),
                DateTime.MinValue);

            DateTime auditTime = record.Get(
                nameof(historyRecord.auditDateTime),
                DateTime.MinValue);

            if (auditTime != DateTime.MinValue)
            {
                DateTime middleTime = new DateTime(
                    (auditTime.Ticks + creationTime.Ticks) / 2);
            }

            IEnumerable<GraphObject> items = result.SelectedEvents;
            if (postFilter != null)
            {
                items = postFilter(items);
            }

            if (noPrincipals)
            {
                items = EventHelper.RemovePrincipalEvents(items);
            }

            if (!items.Any())
            {
                return result;
            }

            // With several candidates, only those matching the most modified properties are kept.
            // Principal events are then dropped, unless dropping them would leave nothing.
            if (items.Count() > 1)
            {
                logger.Info($"Several log matches. Total: {items.Count()}");
                (var maximum, items) = EventHelper.SelectMaxPropMatches(
                    items,
                    record.GetModifiedProps(),
                    false);

                if (!noPrincipals)
                {
                    var filteredItems = EventHelper.RemovePrincipalEvents(items);
                    if (filteredItems.Any())
                    {
                        items = filteredItems;
                    }
                }
            }

            // Of the remaining candidates, the one whose activityDateTime is closest to the
            // record's creation time wins in either direction. An event without activityDateTime
            // is measured from DateTime.MinValue, so it sorts last.
            result.PrimaryEvent = items
                .OrderBy(item => Math.Abs(
                    (item.Get("activityDateTime", DateTime.MinValue) - creationTime).Ticks))
                .FirstOrDefault();

            object v = result.PrimaryEvent.Get("activityDateTime");
            logger.Debug($"Log match. Initiator:{result.PrimaryEvent.Get("initiatorName")} Times: {creationTime} {auditTime} {v}");
            return result;
        }

        /// <summary>
        /// Tries each linked id in turn with a filter from filterBuilder and returns the first
        /// Matched result. A record with no link ids, or one where no id matches, yields
        /// EventSearchResult.Empty.
        /// </summary>
        protected async Task<EventSearchResult> MatchByLinksAsync(
            GraphObject record,
            Func<string, string> filterBuilder)
        {
            HashSet<string> linkIds = GetLinkIds(record);
            if (linkIds == null || !linkIds.Any())
            {
                return EventSearchResult.Empty;
            }

            foreach (string linkId in linkIds)
            {
                string filter = filterBuilder(linkId);
                EventSearchResult matchResult = await MatchByLogsAsync(record, filter);

                if (matchResult != null && matchResult.Matched)
                {
                    return matchResult;
                }
            }

            return EventSearchResult.Empty;
        }

        /// <summary>
        /// Uses the default window from Settings with no extra clause.
        /// </summary>
        private string BuildLogFilter(
            GraphObject record,
            string systemId,
            IEnumerable<string> ids)
        {
            return BuildLogFilter(
                record,
                systemId,
                ids,
                null,
                Settings.LowChangeOffset,
                Settings.UpperChangeOffset);
        }

        protected string BuildLogFilter(
            GraphObject record,
            string systemId,
            IEnumerable<string> ids,
            string extraFilter,
            TimeFrame frame)
        {
            return BuildLogFilter(
                record,
                systemId,
                ids,
                extraFilter,
                frame.LowOffset,
                frame.UpperOffset);
        }

        /// <summary>
        /// The window runs from the audit time minus lowFrame to the creation time plus upperFrame,
        /// and the audit time falls back to the creation time when it is missing. For example,
        /// created at 12:00, audited at 12:05, lowFrame 5 minutes and upperFrame 2 minutes gives
        /// 12:00 to 12:02.
        /// </summary>
        protected string BuildLogFilter(
            GraphObject record,
            string systemId,
            IEnumerable<string> ids,
            string extraFilter,
            TimeSpan lowFrame,
            TimeSpan upperFrame)
        {
            var auditTime = record.Get(
                nameof(historyRecord.auditDateTime),
                DateTime.MinValue);

            var createTime = record.Get(
                nameof(historyRecord.createdDateTime),
                DateTime.MinValue);

            if (auditTime == DateTime.MinValue)
            {
                auditTime = createTime;
            }

            var originTime = auditTime
                .Add(lowFrame * -1.0);

            var upperTime = createTime
                .Add(upperFrame);

            string originFilter = null;
            if (ids != null && ids.Any())
            {
                // Null ids are skipped, and the remaining ids are ORed as targetId equality
                // clauses, for example "(targetId eq 'a' or targetId eq 'b')".
                originFilter = $"({string.Join(" or ", ids.Where(id => id != null).Select(id => $"targetId eq '{EscapeValue(id)}'"))})";
            }

            // Times use the round-trip "O" format. The clauses are joined in a fixed order: time
            // bounds, source system, then the optional extra clause and the id clause, each
            // wrapped in parentheses.
            string timeFilter = $"activityDateTime ge {originTime.ToString("O")}";
            timeFilter += $" and activityDateTime le {upperTime.ToString("O")}";
            timeFilter += $" and {AuditLogProps.SourceId} eq '{EscapeValue(systemId)}'";

            if (!string.IsNullOrEmpty(extraFilter))
            {
                timeFilter += $" and ({extraFilter})";
            }

            if (!string.IsNullOrEmpty(originFilter))
            {
                timeFilter += $" and ({originFilter})";
            }

            return timeFilter;
        }

        /// <summary>
        /// Fetches a single page of audit log events ordered by activity time. A
        /// MaxCandidateRecords of zero means no top limit is sent.
        /// </summary>
        protected async Task<EventSearchResult> SearchLogsAsync(string filter)
        {
            var result = new EventSearchResult()
            {
                Matcher = Name,
                Filter = filter,
            };

            int? top = Settings.MaxCandidateRecords == 0 ?
                default(int?) :
                Settings.MaxCandidateRecords;

            var options = new List<QueryOption>()
            {
                new FilterOption(filter),
                new OrderOption(AuditLogProps.ActivityDateTime, true)
            };

            if (top.HasValue)
            {
                options.Add(new TopOption(top.Value));
            }

            result.SelectedEvents = await requestService.SearchPageAsync(
                    GraphPath.AuditLog,
                    default(IEnumerable<string>),
                    options,
                    ExecutionFlow.Beta);

            return result;
        }

        /// <summary>
        /// Looks up the first change record with the same managed system and correlation id whose
        /// change type is deleted or undeleted. It asks only for the initiator name and id, and
        /// does nothing when the record has no correlation id.
        /// </summary>
        protected async Task CheckCorrelatedAsync(GraphObject record)
        {
            historyRecord h = record.ToDerivedType<historyRecord>();
            if (string.IsNullOrEmpty(h.correlationId))
            {
                return;
            }

            string filter = $"{nameof(h.managedSystemId)} eq '{EscapeValue(h.managedSystemId)}' and {nameof(h.correlationId)} eq '{EscapeValue(h.correlationId)}'" +
                $" and ({DeletedFilter} or {UndeletedFilter}) ";

            var options = new List<QueryOption>()
            {
                new FilterOption(filter),
            };

            await requestService.SearchFirstAsync(
                    GraphPath.ChangeRecords,
                    new[]
                    {
                        nameof(historyRecord.initiatorName),
                        nameof(historyRecord.initiatorId)
                    },
                    options,
                    ExecutionFlow.Sequential);
        }

        /// <summary>
        /// Collects the ids referenced by every modified link property into one set, so an id
        /// linked through two properties is searched only once.
        /// </summary>
        protected HashSet<string> GetLinkIds(GraphObject record)
        {
            HashSet<string> linkProps = GetLinkProps(record);
            if (linkProps == null || !linkProps.Any())
            {
                // The shared static EmptyHashSet is returned here and in GetLinkProps, so callers
                // must not add to the returned set.
                return EmptyHashSet;
            }

            return linkProps
                .SelectMany(prop => RecordHelper.GetLinkIds(record, prop))
                .ToHashSet();
        }

        /// <summary>
        /// Keeps only the modified properties that the link lookup accepts as links for the
        /// record's nested type. The comparison ignores case, and a record without a nested type
        /// yields the empty set.
        /// </summary>
        protected HashSet<string> GetLinkProps(GraphObject record)
        {
            string type = record.GetNestedType();
            if (type == null)
            {
                return EmptyHashSet;
            }

            return record
                .GetModifiedProps()
                .Where(item =>
                {
                    return linkLookupService.IsValidLink(type, item);
                })
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        protected HashSet<string> GetForwardLinkProps(GraphObject record)
        {
            return GetForwardLinkPropsInfo(record)
                .Select(item => item.Property)
                .ToHashSet();
        }

        /// <summary>
        /// Forward links are modified properties with link info that is not a back link.
        /// GetBackLinkPropsInfo keeps the opposite set, and GetLinkPropsInfo keeps both. Properties
        /// with no link info are dropped in all three.
        /// </summary>
        protected LinkPropInfo[] GetForwardLinkPropsInfo(GraphObject record)
        {
            string type = record.GetNestedType();
            if (type == null)
            {
                return Array.Empty<LinkPropInfo>();
            }

            return record
                .GetModifiedProps()
                .Select(item =>
                {
                    return linkLookupService.GetLinkInfo(type, item);
                })
                .Where(item =>
                {
                    return item != null && !item.IsBackLink;
                })
                .ToArray();
        }

        protected HashSet<string> GetBackLinkProps(GraphObject record)
        {
            return GetBackLinkPropsInfo(record)
                .Select(item => item.Property)
                .ToHashSet();
        }

        protected LinkPropInfo[] GetBackLinkPropsInfo(GraphObject record)
        {
            string type = record.GetNestedType();
            if (type == null)
            {
                return Array.Empty<LinkPropInfo>();
            }

            return record
                .GetModifiedProps()
                .Select(item =>
                {
                    return linkLookupService.GetLinkInfo(type, item);
                })
                .Where(item =>
                {
                    return item != null && item.IsBackLink;
                })
                .ToArray();
        }

        protected LinkPropInfo[] GetLinkPropsInfo(GraphObject record)
        {
            string type = record.GetNestedType();
            if (type == null)
            {
                return Array.Empty<LinkPropInfo>();
            }

            return record
                .GetModifiedProps()
                .Select(item =>
                {
                    return linkLookupService.GetLinkInfo(type, item);
                })
                .Where(item =>
                {
                    return item != null;
                })
                .ToArray();
        }

        /// <summary>
        /// Doubles single quotes so a value cannot close the quoted literal in a filter, for
        /// example "O'Brien" becomes "O''Brien". A null value stays null.
        /// </summary>
        private static string EscapeValue(string value)
        {
            return value?.Replace("'", "''");
        }

        private static readonly HashSet<string> EmptyHashSet = new HashSet<string>();

        protected class RecordLinks
        {
            internal IEnumerable<GraphObject> Added { get; set; }
            internal IEnumerable<GraphObject> Removed { get; set; }
            internal IEnumerable<string> Filters { get; set; }
        }
    }
}

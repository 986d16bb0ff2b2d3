/*
 * Matches directory change records to audit log events and picks the event that best explains each
 * change. MatchAsync first searches the audit log in a time window around the record's audit time;
 * when nothing matches, it tries lockout, hard-deletion and system-change fallbacks. All searches
 * pass through the shared MatchByAdLogsAsync pipeline: it drops excluded events, narrows by
 * property overlap, orders the rest, and skips stale events before filling the result. Filters are
 * built as query strings from the record's original id, its time frame and the change-type filters
 * of the base class.
 */
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit;

public class ActiveDirectoryMatcher : DefaultLogMatcher
{
    #region Fields

    /// <summary>
    /// Property names looked for in events when a change only touches location properties, and when
    /// choosing among several creation events.
    /// </summary>
    private readonly string[] moveEventProps = new[] { "cn", "name" };
    /// <summary>
    /// Record properties that only describe where an object sits; compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> moveRecordProps = new(new[] { "distinguishedName", "parentGUID", "objectLocations" }, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When every modified property is in this set, OrderEvents ranks events by category and
    /// initiator before timing.
    /// </summary>
    private readonly HashSet<string> customCategoriesProps = new(new[] { "lockoutTime", "pwdLastSet" }, StringComparer.OrdinalIgnoreCase);

    #endregion Fields

    #region Constructors

    public ActiveDirectoryMatcher(
        ILinkLookupService linkLookupService,
        IAnnotationLookup annotationLookup,
        IRequestService requestService,
        IOptions<AuditSettings> settings,
        IQueryFactory queryFactory,
        ILog logger)
        : base(linkLookupService, requestService, settings, queryFactory, annotationLookup, logger)
    {
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Used as the Matcher of every result and as the key for event exclusion checks.
    /// </summary>
    public override string Name => "AD";

    #endregion Properties

    #region Methods

    public override async Task<EventSearchResult> MatchAsync(GraphObject record, DiscoveryResult discoveryResult, bool forced = false)
    {
        // One frame is shared by the window search and the readiness checks of the fallbacks.
        var frame = new TimeFrame(Settings);

        var result = await MatchFrameAsync(record, discoveryResult, frame);

        if (result.Matched == false)
        {
            // A fallback result replaces the original only when it matched; a null or unmatched
            // fallback leaves the empty window result in place.
            var special = await HandleNonMatchedAsync(record, discoveryResult, frame);

            if (special?.Matched == true)
            {
                result = special;
            }
        }

        return result;
    }

    private async Task<EventSearchResult> HandleNonMatchedAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
    {
        // Order matters: a record that is both a lockout and recycled takes the lockout path, and
        // the readiness check holds back fallbacks until enough time has passed since the record
        // was created.
        if (IsLockoutLife(record) && IsReady(record, frame))
        {
            return await MatchLockoutAsync(record, discoveryResult);
        }

        if (IsHardDeletion(record) && IsReady(record, frame))
        {
            return await GetControllerMatchAsync(record);
        }

        // Unlike the two cases above, this path has no readiness check.
        if (IsSystemChange(record))
        {
            return await GetControllerMatchAsync(record);
        }

        return null;
    }

    private async Task<EventSearchResult> GetControllerMatchAsync(GraphObject record)
    {
        // Looks up the record's originating source through the change record path; a null answer
        // yields no match.
        var controller = await this.requestService.TryGetAsync(GraphPath.Build(
            GraphPath.ChangeRecords,
            record.GetId(),
            "originatingSource"));

        if (controller is not null
            && (record.Get("auditDateTime") ?? record.Get("eventDateTime")) is DateTimeOffset dto)
        {
            var selected = new EventSearchResult
            {
                Matcher = this.Name,
                Filter = null,
            };

            // Builds a synthetic event from the controller rather than a real log entry, so it has
            // an empty-Guid id and the result has no filter.
            var log = new auditLogEvent
            {
                id = Guid.Empty.ToString(),
                initiatorType = controller.GetObjectType(),
                initiatorId = controller.GetId(),
                initiatorName = controller.GetObjectName(),
                activityDateTime = dto.DateTime,
            };

            selected.PrimaryEvent = log;
            selected.SelectedEvents = new[] { log };

            return selected;
        }

        return null;
    }

    private async Task<EventSearchResult> MatchFrameAsync(
        GraphObject record,
        DiscoveryResult discoveryResult,
        TimeFrame frame)
    {
        var modifiedProps = record.GetModifiedProps();
        var links = this.GetLinkPropsInfo(record);

        // If every link property is a back link and the link count equals the modified property
        // count, the record is answered with an empty result without querying the log.
        if(links.Length == modifiedProps.Length
            && links.All(l => l.IsBackLink))
        {
            return EventSearchResult.Empty;
        }

        var changeType = record.GetChangeType();

        // Deletion from recycle bin sometimes does not produce object modification entry
        // instead there is a deletion of change log
        if ((changeType == objectChangeType.deleted || changeType == objectChangeType.modified)
            && record.GetAdded("isRecycled", false))
        {
            return await MatchHardDeletionAsync(record, discoveryResult);
        }

        var eventFilter = this.BuildWindowsLogsFilter(record, changeType, frame);

        var selected = await this.MatchByAdLogsAsync(record, changeType, discoveryResult, eventFilter);

        // A modified record with link properties may show up in the log only as a creation, so a
        // second search with the created filter runs; its result is used only when it matched.
        if (selected.Matched == false && links.Length > 0
            && changeType == objectChangeType.modified)
        {
            // search if an added log exists instead of the modified one
            selected = await this.MatchByAdLogsAsync(
                record,
                changeType: objectChangeType.created,
                discoveryResult,
                eventFilter: this.BuildWindowsLogsFilter(record, objectChangeType.created, frame));

            if (selected.Matched)
            {
                return selected;
            }
        }

        // Otherwise the first modified-search result is returned, or Empty if none was produced.
        return selected ?? EventSearchResult.Empty;
    }

    public override Task<bool> CanHandleAsync(GraphObject record)
    {
        var nestedType = record.GetNestedType();

        // Handles records whose nested type is present and starts with microsoft.ad.
        bool result =
            nestedType != null
            && nestedType.StartsWith("microsoft.ad");

        return Task.FromResult(result);
    }

    private Task<EventSearchResult> MatchByAdLogsAsync(
        GraphObject record,
        objectChangeType changeType,
        DiscoveryResult discoveryResult,
        string eventFilter)
    {
        // The window search always validates exclusions and timings.
        return MatchByAdLogsAsync(record,
            changeType,
            discoveryResult,
            searcher: () => this.SearchAdLogsAsync(eventFilter),
            validateExclusion: true);
    }

    private async Task<EventSearchResult> MatchByAdLogsAsync(
        GraphObject record,
        objectChangeType changeType,
        DiscoveryResult discoveryResult,
        Func<Task<EventSearchResult>> searcher,
        bool validateExclusion)
    {
        var selected = await searcher();

        // An empty search is returned as is, so its Filter still shows the query that was tried.
        if (selected.SelectedEvents.Any() == false)
        {
            return selected;
        }

        var events = selected.SelectedEvents;

        // Count and Any re-enumerate the sequence; after the Where filters below, each call
        // re-evaluates the chain.
        if (events.Count() > 1)
        {
            this.logger.Debug($"AD audit: Several log matches. Record: {record} Total: {events.Count()}");
        }

        if (validateExclusion)
        {
            foreach (var item in events)
            {
                // Events excluded for this matcher are dropped before any property matching.
                if (await discoveryResult.IsExcludedEventAsync(item, this.Name))
                {
                    events = events.Where(a => a != item);
                }
            }
        }

        if (events.Any() == false)
        {
            this.logger.Debug($"AD audit: Skipped matched events");

            return EventSearchResult.Empty;
        }

        // moved message are converted to modified
        var modifiedProps = changeType == objectChangeType.modified
            ? this.GetMappedModifiedProps(record)
            : record.GetModifiedProps();

        // if still multiple match
        if (changeType == objectChangeType.modified)
        {
            var (TermMaxMatch, matchedEvents)
                 = EventHelper.SelectMaxPropMatches(events, modifiedProps);

            // use select only alias properties since the names are the same
            if (TermMaxMatch == 0
                && modifiedProps.All(item => this.moveRecordProps.Contains(item)))
            {
                // find the event with max match
                (_, matchedEvents) = EventHelper.SelectMaxPropMatches(events, this.moveEventProps);
            }

            events = matchedEvents;
        }
        else if(changeType == objectChangeType.created)
        {
            // Among several creation events, those matching cn or name are preferred; if none do,
            // all are kept.
            if (events.Count() > 1)
            {
                var pwdFound = EventHelper.SelectMaxPropMatches(events, this.moveEventProps);

                if (pwdFound.Item2.Any())
                { 
                    events = pwdFound.Item2;
                }
            }
        }

        if (events.Any() == false)
        {
            this.logger.Debug($"AD audit: No props match for record {record}");

            return EventSearchResult.Empty;
        }

        // Missing auditDateTime gives DateTime.MinValue, so no event is older than it and the
        // timing skip below does nothing.
        var lookupTime = record.Get("auditDateTime", default(DateTime));

        // possible issue in A&L specific with: Computer deleted/ 
        // the name that is saved in the event log is wrong since the log is created prior to changes actually being saved
        // since there is a matching params such as target, category, target prop etc
        // therefore an order is required
        events = this.OrderEvents(events, changeType, lookupTime, record.GetModifiedProps());

        if (validateExclusion)
        {
            foreach (var item in events)
            {
                // An event older than the record's audit time gets a counted exclusion against
                // OlderEventRetryCount and is dropped when that call returns true.
                if (item.Get<DateTime>("activityDateTime") < lookupTime)
                {
                    if (await discoveryResult.SetCountedExculsionAsync(
                        item,
                        this.Settings.OlderEventRetryCount, this.Name))
                    {
                        this.logger.Debug($"AD audit: Skipped matched event due to timings: {item}");

                        events = events.Where(a => a != item);
                    }
                }
            }
        }

        if (events.Any() == false)
        {
            this.logger.Debug($"AD audit: Skipped matched events due to timings for record {record}");

            return EventSearchResult.Empty;
        }

        // After ordering, the first event is the primary one.
        selected.PrimaryEvent = events.FirstOrDefault();
        selected.SelectedEvents = events.ToArray();
        // Each kept event yields one id clause, e.g. two events give "id eq 'a' or id eq 'b'".
        selected.Filter = string.Join(" or ", events.Select(a => $"id eq '{a.GetId()}'"));

        if (this.logger.IsDebugEnabled)
        {
            this.logger.Debug($"AD audit: log match. Total: {events.Count()} Initiator:{selected.PrimaryEvent.Get("initiatorName")} Times: {lookupTime} {selected.PrimaryEvent.Get("activityDateTime")}");
            this.logger.Debug($"AD audit:  Record: {record.ToDerivedType<historyRecord>()} ");
            this.logger.Debug($"AD audit:  Log: {selected.PrimaryEvent.ToDerivedType<auditLogEvent>()} ");
        }

        return selected;
    }

    private string[] GetMappedModifiedProps(GraphObject record)
    {
        // A HashSet collapses duplicates, so the result has each name once (case-sensitive).
        var modifiedProps = record.GetModifiedProps().ToHashSet();

        var type = record.GetNestedType();

        if (string.IsNullOrEmpty(type) == false)
        {
            // props in the change log are different from what we have in change record objects
            // we have already mapped or renames props that we need to identify
            var mappedProps = modifiedProps
                .SelectMany(a => this.annotationLookup.GetNativeMappedProperties(type, a))
                .Where(a => a != null)
                .ToArray();

            modifiedProps.UnionWith(mappedProps);
        }

        return modifiedProps.ToArray();
    }

    private string BuildWindowsLogsFilter(GraphObject record, objectChangeType changeType, TimeFrame frame)
    {
        // Falls back to createdDateTime; if both are missing, start and end stay at
        // DateTime.MinValue and the window has no width.
        DateTime logStart = record.Get("auditDateTime", default(DateTime));

        if (logStart == default)
        {
            logStart = record.Get("createdDateTime", default(DateTime));
        }

        DateTime startTime = logStart;
        DateTime endTime = logStart;

        // Handle null start time, it's legit
        if (logStart != default)
        {
            // E.g. an audit time of 10:00 with LowOffset 2 min and UpperOffset 5 min gives ge
            // 09:58 and le 10:05 in round-trip "O" format.
            startTime = logStart - frame.LowOffset;
            endTime = logStart + frame.UpperOffset;
        }

        string originSystemId = record.Get("originatingSystemId", string.Empty);
        string targetId = record.GetOriginalId();

        string filter
            = $"targetId eq '{targetId}' and activityDateTime le {endTime.ToString("O")} and activityDateTime ge {startTime.ToString("O")}";

        // The source clause is added only when the record names an originating system.
        if (string.IsNullOrEmpty(originSystemId) == false)
        {
            filter += $" and sourceId eq '{originSystemId}'";
        }

        switch (changeType)
        {
            case objectChangeType.modified:
            case objectChangeType.created:
                // Created records are searched with the modified filter.
                filter += $" and {ModifiedFilter}";
                break;

            case objectChangeType.deleted:
                filter += $" and {DeletedFilter}";
                break;
        }

        return filter;
    }

    #endregion

    /// <summary>
    /// Returns a sorted array; in both branches false sorts before true, so OrderByDescending on a
    /// condition puts matching events first and ThenBy on ComputerInitiator puts non-computer
    /// initiators first.
    /// </summary>
    private IEnumerable<GraphObject> OrderEvents(
        IEnumerable<GraphObject> events,
        objectChangeType changeType,
        DateTime lookupTime,
        string[] modifiedProps)
    {
        bool PwdResetEventCategory(GraphObject item)
        {
            var t = item.Get<string>("category", null);

            return t != null && (t == "Password Reset" || t == "Password Change");
        }

        bool GenericEventCategory(GraphObject item) => item.Get<string>("category", null) == "Directory Service Access";

        bool ComputerInitiator(GraphObject item) => item.Get<string>("initiatorType", null) == "microsoft.ad.computer";

        GraphObject[] reorder = null;

        // special prop events that uses event categories instead
        if (modifiedProps.All(m => this.customCategoriesProps.Contains(m)))
        {
            // computer events are not always relevant whenever there is another change not related to os timespamps
            reorder = events
                .OrderByDescending(item => item.GetChangeType() == changeType)
                .ThenBy(ComputerInitiator)
                .ThenByDescending(PwdResetEventCategory)
                .ThenByDescending(GenericEventCategory)
                .ThenBy(item => Math.Abs((item.Get("activityDateTime", default(DateTime)) - lookupTime).Ticks))
                .ToArray();
        }
        else
        {
            // normal case order changes are more important than modification
            // normal computer events are less important than user changes
            reorder = events
                .OrderBy(item => Math.Abs((item.Get("activityDateTime", default(DateTime)) - lookupTime).Ticks))
                .ThenByDescending(item => item.GetChangeType() == changeType)
                .ThenByDescending(PwdResetEventCategory)
                .ThenBy(ComputerInitiator)
                .ThenByDescending(GenericEventCategory)
                .ToArray();
        }

        return reorder;
    }

    private Task<EventSearchResult> MatchHardDeletionAsync(GraphObject record, DiscoveryResult discoveryResult)
    {
        var targetId = record.GetOriginalId();

        // Deleted events are some times have less version of modified properties
        // such as in OU case where deletion at first logs only name as modified
        var eventFilter = $"targetId eq '{targetId}' and {DeletedFilter}";

        return this.MatchByAdLogsAsync(
            record,
            changeType: objectChangeType.deleted,
            discoveryResult,
            searcher: () => this.SearchAdLastLogAsync(eventFilter),
            validateExclusion: true);
    }

    private Task<EventSearchResult> MatchLockoutAsync(GraphObject record, DiscoveryResult discoveryResult)
    {
        var targetId = record.GetOriginalId();

        // Requires lockoutTime among the event's modified properties; validateExclusion false
        // skips both the exclusion and the timing checks.
        var eventFilter =
            $"targetId eq '{targetId}' and {ModifiedFilter} and modifiedProperties/any(x:x eq 'lockoutTime')";

        return this.MatchByAdLogsAsync(
            record,
            changeType: objectChangeType.deleted,
            discoveryResult,
            searcher: () => this.SearchAdLastLogAsync(eventFilter),
            validateExclusion: false);
    }

    protected async Task<EventSearchResult> SearchAdLogsAsync(string filter)
    {
        var selected = new EventSearchResult()
        {
            Matcher = this.Name,
            Filter = filter,
        };

        // Search failures are logged and turned into an empty event list, so callers see no match
        // rather than an exception.
        try
        {
            var options = new QueryOption[]
            {
                new FilterOption(filter),
                new OrderOption("activityDateTime", true)
            };

            var entities = await this.requestService.SearchPageAsync(GraphPath.AuditLog, options: options);

            selected.SelectedEvents = entities;
        }
        catch(Exception ex)
        {
            this.logger.Warn("AD audit search failed. Filter: " + filter, ex);

            selected.SelectedEvents = Enumerable.Empty<GraphObject>();
        }
           
        return selected;
    }

    protected async Task<EventSearchResult> SearchAdLastLogAsync(string filter)
    {
        var selected = new EventSearchResult()
        {
            Matcher = this.Name,
            Filter = filter,
        };

        // Uses the opposite ordering flag and TopOption(1) so a single event comes back; unlike
        // SearchAdLogsAsync, errors here are not caught.
        var options = new QueryOption[]
        {
            new FilterOption(filter),
            new OrderOption("activityDateTime", false),
            new TopOption(1)
        };

        var entities = await this.requestService.SearchPageAsync(GraphPath.AuditLog, options: options);

        selected.SelectedEvents = entities;

        return selected;
    }

    #region Conditions
    private bool IsHardDeletion(GraphObject record)
    {
        return record.GetAdded("isRecycled", false);
    }

    private bool IsLockoutLife(GraphObject record)
    {
        // Holds only when lockoutTime was modified and its added value is non-zero; a missing
        // added value reads as 0 and fails.
        bool result
            = record.GetModifiedProps().Contains("lockoutTime")
            && record.GetAdded("lockoutTime", 0L) != 0;

        return result;
    }

    private bool IsReady(GraphObject record, TimeFrame frame)
    {
        // A missing createdDateTime gives DateTime.MinValue, so the elapsed time is huge and the
        // record counts as ready.
        var timePassed = DateTime.UtcNow - record.Get("createdDateTime", default(DateTime));

        // The multiplier is clamped to at least 1, e.g. a 5 min offset with multiplier 0 waits 5
        // min, and with multiplier 3 waits 15 min.
        TimeSpan maxOffset = new TimeSpan(frame.Offset.Ticks * Math.Max(1, Settings.MaxFrameMultiplier));

        // if at least [1..n] frame time pass
        return timePassed > maxOffset;
    }
    #endregion
}

/*
 * Matches each team, group or channel history record to the audit log event that caused it, by
 * building an audit-log filter from the record's change type and modified properties and searching
 * within a time frame. MatchAsync runs one frame and, on a miss, asks the base class for a wider
 * frame and retries once. MatchFrameAsync sends the record to a team, channel or group routine,
 * and each routine picks the target types, ids, operations, change types and record types to
 * search. Most of these routines end in the filter-building MatchLogsAsync, which hands a combined
 * filter to the string-filter MatchLogsAsync. That overload drops principal, unknown-initiator,
 * excluded and too-early events and picks the event closest in time as the primary one.
 */
namespace Cyverex.ServiceManager.Audit
{
    using Cyverex.ServiceManager.Audit.Contracts;
    using Cyverex.ServiceManager.Audit.Extensions;
    using Cyverex.ServiceManager.Audit.Models;
    using Cyverex.ServiceManager.Backup.Contracts;
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using log4net;
    using Microsoft.Extensions.Options;
    using MoreLinq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using BundleSchema = Cyverex.ServiceManager.Schema.Contracts.Bundles;
    using DataSchema = Cyverex.ServiceManager.Schema.Contracts.Audit;

    /// <summary>
    /// Teams matcher.
    /// </summary>
    public class TeamsMatcher : DefaultLogMatcher
    {
        /// <summary>
        /// Reads the last known state of teams, used to turn an original id into an internal id and
        /// to find a team by its internal id.
        /// </summary>
        private readonly ILastStateReader lastStateReader;
        /// <summary>
        /// Fixed sets of audit record types passed to the filter builder; each entry becomes one
        /// "recordType eq" clause joined with Filter.Or.
        /// </summary>
        private readonly AuditLogRecordType[] defaultRecordType = [AuditLogRecordType.MicrosoftTeams];
        private readonly AuditLogRecordType[] azureRecordTypes = [AuditLogRecordType.AzureActiveDirectory];
        private readonly AuditLogRecordType[] azureAndTeamsRecordTypes = [AuditLogRecordType.MicrosoftTeams, AuditLogRecordType.AzureActiveDirectory];
        private readonly AuditLogRecordType[] azureTeamsExoRecordTypes = [AuditLogRecordType.MicrosoftTeams, AuditLogRecordType.AzureActiveDirectory, AuditLogRecordType.ExchangeAdmin];
        /// <summary>
        /// Target type sets used as "targetType eq" clauses; team and group are searched together
        /// when a change may be logged against either object.
        /// </summary>
        private readonly string[] teamGroupTypes = [BundleSchema.team.TypeName, BundleSchema.group.TypeName];
        private readonly string[] channelType = [BundleSchema.channel.TypeName];
        private readonly string[] teamType = [BundleSchema.team.TypeName];
        private readonly string[] groupType = [BundleSchema.group.TypeName];
        /// <summary>
        /// Modified properties that send a team update to a search over both team and group targets
        /// and both Teams and Azure AD record types.
        /// </summary>
        private readonly string[] azureGroupProps = ["visibility", "classification", "description", "description", "displayName"];

        /// <summary>Initializes a new instance of the <see cref="TeamsMatcher" /> class.</summary>
        /// <param name="logger">Logger.</param>
        /// <param name="linkLookupService">Link Lookup service.</param>
        /// <param name="requestService">Request Service.</param>
        /// <param name="lastStateReader">Last state Service.</param>
        /// <param name="annotationLookup">Annotation Lookup service.</param>
        /// <param name="settings">Audit settings.</param>
        /// <param name="queryFactory">Query factory.</param>
        public TeamsMatcher(ILog logger, ILinkLookupService linkLookupService, IRequestService requestService, ILastStateReader lastStateReader, IAnnotationLookup annotationLookup, IOptions<AuditSettings> settings, IQueryFactory queryFactory)
            : base(linkLookupService, requestService, settings, queryFactory, annotationLookup, logger)
        {
            // Kept for the team id lookups in GetTeamInternalIdAsync and GetTeamByInternalIdAsync.
            this.lastStateReader = lastStateReader;
        }

        /// <inheritdoc/>
        public override string Name => "Teams";

        /// <inheritdoc/>
        public override async Task<EventSearchResult> MatchAsync(GraphObject record, DiscoveryResult discoveryResult, bool forced)
        {
            // The first attempt uses the default frame built from Settings.
            var frame = new TimeFrame(Settings);
            var result = await MatchFrameAsync(record, discoveryResult, forced, frame);
            if (!result.Matched)
            {
                // IncreaseFrameAsync comes from the base class and may return null, in which case
                // the first miss is returned as is; at most two frames are tried per call.
                frame = await IncreaseFrameAsync(record, discoveryResult, frame);
                if (frame != null)
                {
                    result = await MatchFrameAsync(record, discoveryResult, forced, frame);
                }
            }

            return result;
        }

        /// <inheritdoc/>
        public override Task<bool> CanHandleAsync(GraphObject record)
        {
            // Only the three types routed by MatchFrameAsync are accepted, so that method's
            // fallback Empty is reached only when a type is not one of them.
            string type = record.GetNestedType();
            return Task.FromResult(
                type == BundleSchema.team.TypeName
                    || type == BundleSchema.group.TypeName
                    || type == BundleSchema.channel.TypeName);
        }

        /// <inheritdoc/>
        public override bool IsSystemEvent(EventSearchResult matchResult)
        {
            // An event counts as a system event only when a primary event exists and its principal
            // is one of the three listed service names; a result with no primary event is never a
            // system event.
            var principalEvent = matchResult.PrimaryEvent;
            return principalEvent != null
                    && (EventHelper.IsPrincipalEvent(principalEvent, "Microsoft Teams Services")
                        || EventHelper.IsPrincipalEvent(principalEvent, "Office 365 Exchange Online")
                        || EventHelper.IsPrincipalEvent(principalEvent, "Office 365 SharePoint Online"));
        }

        private async Task<EventSearchResult> MatchFrameAsync(GraphObject record, DiscoveryResult discoveryResult, bool forced, TimeFrame frame)
        {
            // Each branch returns, so at most one type-specific routine runs per frame.
            string type = record.GetNestedType();
            if (type == BundleSchema.team.TypeName)
            {
                return await MatchTeamsLogsAsync(record, discoveryResult, frame);
            }

            if (type == BundleSchema.channel.TypeName)
            {
                return await MatchChannelLogsAsync(record, forced, discoveryResult, frame);
            }

            if (type == BundleSchema.group.TypeName)
            {
                return await MatchGroupLogsAsync(record, discoveryResult, frame);
            }

            return EventSearchResult.Empty;
        }

        private async Task<EventSearchResult> MatchTeamsLogsAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            // The id list holds the internal id, when known, followed by the original id; with no
            // ids nothing can be searched, so the record is left unmatched.
            var ids = await GetTeamTargetIdsAsync(record);
            if (!ids.Any())
            {
                return EventSearchResult.Empty;
            }

            var changeType = record.GetChangeType();
            // Creation and undeletion both search created or undeleted team/group events across
            // Teams and Azure AD records, with no operation constraint.
            if (changeType == objectChangeType.undeleted)
            {
                return await MatchTeamUndeletionAsync(record, ids, discoveryResult, frame, true);
            }

            if (changeType == objectChangeType.created)
            {
                return await MatchTeamCreationAsync(record, ids, discoveryResult, frame, true);
            }

            if (changeType == objectChangeType.deleted)
            {
                // Deletion searches Teams, Azure AD and Exchange admin records, since the delete
                // of a team may be logged by any of them; the empty operation list adds no
                // operation clause.
                return await MatchLogsAsync(
                    record,
                    discoveryResult,
                    teamGroupTypes,
                    ids,
                    [],
                    [objectChangeType.deleted],
                    azureTeamsExoRecordTypes,
                    frame,
                    true);
            }

            // Update action
            var modifiedProps = record.GetModifiedProps();

            // A change to the channels link is handled only by channel add/remove matching; other
            // modified properties of the same record are not searched here.
            if ("channels".IsAnyOf(modifiedProps))
            {
                return await MatchChannelLinksAsync(record, discoveryResult, frame);
            }

            // Defaults for a plain team setting change: team targets and Teams records only,
            // narrowed below by operation.
            var suppObjectTypes = teamType;
            var suppRecordTypes = defaultRecordType;
            IEnumerable<string> suppOperations = Enumerable.Empty<string>();

            // Any Azure group property widens the search to team and group targets and Azure AD
            // records, and leaves suppOperations empty so no operation clause is added.
            if (modifiedProps.HasAnyOf(azureGroupProps))
            {
                suppObjectTypes = teamGroupTypes;
                suppRecordTypes = azureAndTeamsRecordTypes;
            }
            else if (modifiedProps.Length == 1 && "summary".Is(modifiedProps.First()))
            {
                // When only "summary" changed, an Azure AD group membership event is tried first:
                // the original id, the NonEmptyLinkFilter, the frame from WithMaxExternalLow, no
                // exclusion check, and members/owners used instead of the record's props for
                // property scoring.
                var result = await MatchLogsAsync(
                    record,
                    discoveryResult,
                    groupType,
                    [record.GetOriginalId()],
                    null,
                    [objectChangeType.modified],
                    azureRecordTypes,
                    frame.WithMaxExternalLow(),
                    false,
                    EventHelper.NonEmptyLinkFilter,
                    ["members", "owners"]);

                if (result.Matched)
                {
                    return result;
                }

                // If no group membership event matched, the Teams membership operations are
                // searched in the normal frame instead.
                suppOperations = ["MemberAdded", "MemberRemoved", "MemberRoleChanged"];
            }
            else
            {
                suppOperations = ["TeamSettingChanged"];
            }

            // All update paths except the first summary attempt end here with EmptyLinkFilter as
            // the extra clause.
            return await MatchLogsAsync(
                record,
                discoveryResult,
                suppObjectTypes,
                ids,
                suppOperations,
                [objectChangeType.modified],
                suppRecordTypes,
                frame,
                true,
                EventHelper.EmptyLinkFilter);
        }

        private async Task<EventSearchResult> MatchGroupLogsAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            // Unlike a team, a group with no known internal id gets an empty list from
            // GetTeamTargetIdsAsync, so such groups are never matched.
            var ids = await GetTeamTargetIdsAsync(record);

            if (!ids.Any())
            {
                return EventSearchResult.Empty;
            }

            var recorChangeType = record.GetChangeType();

            if (recorChangeType == objectChangeType.undeleted)
            {
                return await MatchTeamUndeletionAsync(record, ids, discoveryResult, frame, true);
            }

            if (recorChangeType == objectChangeType.created)
            {
                return await MatchTeamCreationAsync(record, ids, discoveryResult, frame, true);
            }

            if (recorChangeType == objectChangeType.deleted)
            {
                return await MatchLogsAsync(
                    record,
                    discoveryResult,
                    teamGroupTypes,
                    ids,
                    [],
                    [objectChangeType.deleted],
                    azureTeamsExoRecordTypes,
                    frame,
                    true);
            }

            var suppObjectTypes = teamType;
            var suppRecordTypes = defaultRecordType;
            var suppOperations = new List<string>();
            var suppChangeTypes = new[] { objectChangeType.modified };
            IEnumerable<string> suppFilters = Enumerable.Empty<string>();

            // A change to resourceProvisioningOptions or teamsStatus is matched against a
            // TeamCreated event logged as created or undeleted rather than modified.
            if (record.HasAnyModified(["resourceProvisioningOptions", "teamsStatus"]))
            {
                suppOperations.Add("TeamCreated");
                suppChangeTypes = new[] { objectChangeType.created, objectChangeType.undeleted };
            }
            else if (record.HasAnyModified(["members", "owners"]))
            {
                // Added and removed member/owner links choose the operations: for example, a
                // record with only added links searches MemberAdded or MemberRoleChanged;
                // MemberRoleChanged is always included.
                var links = record.GetEntityLinks(["members", "owners"]);

                if (links.Added.Any())
                {
                    suppOperations.Add("MemberAdded");
                }

                if (links.Removed.Any())
                {
                    suppOperations.Add("MemberRemoved");
                }

                suppOperations.Add("MemberRoleChanged");
                // The link filters replace EmptyLinkFilter below so the event must refer to one of
                // the changed links.
                suppFilters = links.Filters;
            }

            // With no link filters, for example when neither branch above ran, EmptyLinkFilter is
            // used; a group change outside both branches searches Teams records for team targets
            // with any operation.
            string extraFilter = suppFilters != null && suppFilters.Any() ? Filter.Or(suppFilters) : EventHelper.EmptyLinkFilter;

            return await MatchLogsAsync(
                record,
                discoveryResult,
                suppObjectTypes,
                ids,
                suppOperations,
                suppChangeTypes,
                suppRecordTypes,
                frame,
                true,
                extraFilter);
        }

        /// <summary>
        /// Searches created or undeleted team/group events for the given ids; checkExcluded is
        /// false when called as a fallback from channel matching.
        /// </summary>
        private async Task<EventSearchResult> MatchTeamCreationAsync(GraphObject record, IEnumerable<string> ids, DiscoveryResult discoveryResult, TimeFrame frame, bool checkExcluded)
        {
            if (!ids.Any())
            {
                return EventSearchResult.Empty;
            }

            return await MatchLogsAsync(
                record,
                discoveryResult,
                teamGroupTypes,
                ids,
                [],
                new[] { objectChangeType.created, objectChangeType.undeleted },
                azureAndTeamsRecordTypes,
                frame,
                checkExcluded);
        }

        /// <summary>
        /// Runs the same created-or-undeleted search as MatchTeamCreationAsync; callers use it as
        /// the second attempt after a creation miss.
        /// </summary>
        private async Task<EventSearchResult> MatchTeamUndeletionAsync(GraphObject record, IEnumerable<string> ids, DiscoveryResult discoveryResult, TimeFrame frame, bool checkExcluded)
        {
            if (!ids.Any())
            {
                return EventSearchResult.Empty;
            }

            return await MatchLogsAsync(
                record,
                discoveryResult,
                teamGroupTypes,
                ids,
                [],
                new[] { objectChangeType.created, objectChangeType.undeleted },
                azureAndTeamsRecordTypes,
                frame,
                checkExcluded);
        }

        private async Task<EventSearchResult> MatchChannelLinksAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            // Added channels are matched first by a ChannelAdded event on their ids; the empty
            // change type array adds no change-type clause.
            var addedChannels = record.GetAddedLinks("channels");
            if (addedChannels.Any())
            {
                var channelIds = addedChannels.Select(item => item.GetOriginalId());
                var result = await MatchLogsAsync(record, discoveryResult, channelType, channelIds, ["ChannelAdded"], Array.Empty<objectChangeType>(), defaultRecordType, frame, false);
                if (result.Matched)
                {
                    return result;
                }

                // Only the first added channel's path is used to find the team, so with several
                // added channels the team lookup relies on that one.
                var path = addedChannels.Select(item => item.GetOriginalPath()).FirstOrDefault();

                if (!string.IsNullOrEmpty(path))
                {
                    // The parent of the channel path ends in the team key; the team's internal id,
                    // when the last state has one, is searched as well.
                    var teamId = queryFactory.CreatePath(path).GetParentPath().LastKey;
                    string teamInternalId = await GetTeamInternalIdAsync(teamId);
                    var teamIds = string.IsNullOrEmpty(teamInternalId) ? [teamId] : new[] { teamId, teamInternalId };
                    logger.Info($"Teams audit: Matching channels creation {record.GetObjectName()} by team. Tid: {teamId}");
                    result = await MatchTeamCreationAsync(record, teamIds, discoveryResult, frame, false);

                    if (!result.Matched)
                    {
                        result = await MatchTeamUndeletionAsync(record, teamIds, discoveryResult, frame, false);
                    }

                    if (result.Matched)
                    {
                        return result;
                    }
                }
            }

            // Removed channels are tried only when no added-channel search produced a match, and
            // only by a ChannelDeleted event without a change-type constraint.
            var removedChannels = record.GetRemovedLinks("channels");
            if (removedChannels.Any())
            {
                var channelIds = removedChannels.Select(item => item.GetOriginalId());
                return await MatchLogsAsync(record, discoveryResult, channelType, channelIds, ["ChannelDeleted"], [], defaultRecordType, frame, false);
            }

            return EventSearchResult.Empty;
        }

        private async Task<EventSearchResult> MatchChannelLogsAsync(GraphObject record, bool forced, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            // The channel's original id is the only target id for the channel searches; channels
            // are never resolved to internal ids.
            string channelId = record.GetOriginalId();
            var recordChangeType = record.GetChangeType();

            switch (recordChangeType)
            {
                case objectChangeType.created:
                case objectChangeType.undeleted:
                    // Created and undeleted channels share one ChannelAdded search without the
                    // exclusion check, and only the fallback differs.
                    var result = await MatchLogsAsync(
                        record,
                        discoveryResult,
                        channelType,
                        [channelId],
                        ["ChannelAdded"],
                        new[] { objectChangeType.created, objectChangeType.undeleted },
                        defaultRecordType,
                        frame,
                        false);

                    if (result.Matched)
                    {
                        return result;
                    }

                    if (recordChangeType == objectChangeType.created)
                    {
                        // A created channel with no ChannelAdded event may have been made together
                        // with its team, so team creation is tried through the team whose internal
                        // id equals this channel id.
                        result = await MatchGeneralChannelCreationAsync(record, channelId, discoveryResult, frame);
                    }
                    else if (recordChangeType == objectChangeType.undeleted)
                    {
                        // An undeleted channel falls back to the undeletion of its parent team,
                        // found from the channel path; with no path the missed ChannelAdded result
                        // is returned.
                        string path = record.GetOriginalPath();

                        if (!string.IsNullOrEmpty(path))
                        {
                            var teamId = queryFactory.CreatePath(path).GetParentPath().LastKey;
                            result = await MatchTeamUndeletionAsync(record, new[] { teamId }, discoveryResult, frame, false);
                        }
                    }

                    return result;

                case objectChangeType.deleted:
                    return await MatchLogsAsync(
                        record,
                        discoveryResult,
                        channelType,
                        [channelId],
                        ["ChannelDeleted"],
                        [objectChangeType.deleted],
                        defaultRecordType,
                        frame,
                        true);

                case objectChangeType.modified:
                    result = await MatchLogsAsync(
                        record,
                        discoveryResult,
                        channelType,
                        [channelId],
                        ["ChannelSettingChanged"],
                        [objectChangeType.modified],
                        defaultRecordType,
                        frame,
                        true);

                    // Unless forced, a missed setting change is tried as a team/group modification
                    // with no linked target, for the team whose internal id equals this channel
                    // id.
                    if (!forced && !result.Matched)
                    {
                        var team = await GetTeamByInternalIdAsync(record.GetOriginalId());
                        if (team != null)
                        {
                            result = await MatchLogsAsync(
                                record,
                                discoveryResult,
                                teamGroupTypes,
                                [team.GetOriginalId()],
                                [],
                                [objectChangeType.modified],
                                azureAndTeamsRecordTypes,
                                frame,
                                true,
                                "linkedTargetId eq null");
                        }
                    }

                    return result;
            }

            // Reached only for change types not covered by the switch.
            return EventSearchResult.Empty;
        }

        private async Task<EventSearchResult> MatchLogsAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            IEnumerable<string> objectTypes,
            IEnumerable<string> ids,
            IEnumerable<string> operations,
            IEnumerable<objectChangeType> changeTypes,
            IEnumerable<AuditLogRecordType> recordTypes,
            TimeFrame frame,
            bool checkExcluded,
            string extraFilter = null,
            string[] modifiedProps = null)
        {
            // Each non-empty argument adds one Or group, and all groups are joined with
            // Filter.And; a null or empty argument adds nothing, except record types, which then
            // default to Microsoft Teams.
            var filterItems = new List<string>();

            if (recordTypes?.Any() ?? false)
            {
                // Record types are written as their integer values, for example two types give two
                // "recordType eq" clauses joined by Or.
                filterItems.Add(Filter.Or(recordTypes.Select(type => $"{nameof(DataSchema.auditLogEvent.recordType)} eq {(int)type}")));
            }
            else
            {
                filterItems.Add($"{nameof(DataSchema.auditLogEvent.recordType)} eq {(int)AuditLogRecordType.MicrosoftTeams}");
            }

            if (objectTypes?.Any() ?? false)
            {
                filterItems.Add(Filter.Or(objectTypes.Select(type => $"{nameof(DataSchema.auditLogEvent.targetType)} eq '{type}'")));
            }

            if (operations?.Any() ?? false)
            {
                filterItems.Add(Filter.Or(operations.Select(op => $"{nameof(DataSchema.auditLogEvent.operation)} eq '{op}'")));
            }

            if (changeTypes?.Any() ?? false)
            {
                filterItems.Add(Filter.Or(changeTypes.Select(type => $"{nameof(DataSchema.auditLogEvent.changeType)} eq '{type}'")));
            }

            if (!string.IsNullOrEmpty(extraFilter))
            {
                filterItems.Add(extraFilter);
            }

            // BuildLogFilter from the base class combines the managed system id, the target ids,
            // this filter and the frame.
            var filter = BuildLogFilter(record, record.GetManagedSystemId(), ids, Filter.And(filterItems), frame);
            // The record's own modified props are used for property scoring unless the caller
            // passes a replacement list.
            return await MatchLogsAsync(record, filter, discoveryResult, checkExcluded, frame, modifiedProps ?? record.GetModifiedProps());
        }

        private async Task<EventSearchResult> MatchGeneralChannelCreationAsync(GraphObject record, string channelId, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            // Matches a channel created along with its team by searching team creation for both
            // the team's original id and the channel id.
            var team = await GetTeamByInternalIdAsync(channelId);

            if (team != null)
            {
                var ids = new[] { team.GetOriginalId(), channelId };
                logger.Info($"Teams audit: Matching channel creation {record.GetObjectName()} by team. Tid: {team.GetOriginalId()} Cid: {channelId}");
                return await MatchTeamCreationAsync(record, ids, discoveryResult, frame, false);
            }

            return EventSearchResult.Empty;
        }

        private async Task<EventSearchResult> MatchLogsAsync(GraphObject record, string filter, DiscoveryResult discoveryResult, bool checkExcluded, TimeFrame frame, string[] modifiedProps)
        {
            // SearchLogsAsync comes from the base class; an empty selection is returned unchanged.
            var result = await SearchLogsAsync(filter);

            if (!result.SelectedEvents.Any())
            {
                return result;
            }

            // To narrow down the selection
            DateTime creationTime = record.Get("createdDateTime", default(DateTime));

            // Events earlier than lookupTime may be set aside below; with an audit time it is the
            // midpoint, for example creation 10:00 and audit 10:10 give 10:05, otherwise it is the
            // creation time.
            DateTime lookupTime = creationTime;
            var auditTime = record.Get("auditDateTime", default(DateTime));
            if (auditTime != default)
            {
                lookupTime = new DateTime((auditTime.Ticks + creationTime.Ticks) / 2);
            }

            // Principal and unknown-initiator events are removed so a user-initiated event is
            // preferred.
            IEnumerable<GraphObject> events = EventHelper.RemovePrincipalEvents(result.SelectedEvents);
            events = RemoveUnknownInitiatorEvents(events);

            if (!events.Any())
            {
                // If that leaves nothing, the full selection is used again only after more than
                // three match attempts and once the frame offset reaches the maximum multiplier
                // frame's offset; otherwise the empty list ends the match.
                if (await GetMatchAttemptsAsync(record, discoveryResult) > 3
                    && frame.Offset >= new TimeFrame(Settings).WithMaxMultiplier().Offset)
                {
                    events = result.SelectedEvents;
                }
            }

            var allEvents = result.SelectedEvents;

            // Drop events already excluded for this matcher
            if (checkExcluded)
            {
                // Every searched event is checked, not only those left, and any excluded for this
                // matcher's Name is removed from the candidates.
                foreach (var item in allEvents)
                {
                    if (await discoveryResult.IsExcludedEventAsync(item, Name))
                    {
                        events = events.Where(a => a != item);
                    }
                }
            }

            if (!events.Any())
            {
                // No candidate remained, so the raw search result is returned without a primary
                // event being set here.
                return result;
            }

            if (record.GetChangeType() == objectChangeType.modified)
            {
                // For updates the candidates are narrowed to the helper's selection by modified
                // properties; a zero count is only logged and its selection is still used.
                var selection = EventHelper.SelectMaxPropMatches(events, modifiedProps, false);
                if (selection.maxCount == 0)
                {
                    logger.Debug($"Teams audit: No props match for record {record}");
                }

                events = selection.Item2;
            }

            // Candidates are ordered by distance from creation time: for creation 10:00, an event
            // at 9:58 (2 minutes) comes before one at 10:03 (3 minutes).
            events = events.OrderBy(item => Math.Abs((item.Get<DateTime>("activityDateTime") - creationTime).Ticks));

            foreach (var item in events)
            {
                if (item.Get<DateTime>("activityDateTime") < lookupTime)
                {
                    // An event earlier than lookupTime is dropped only when
                    // SetCountedExculsionAsync reports true for it, using OlderEventRetryCount;
                    // otherwise it stays a candidate.
                    if (await discoveryResult.SetCountedExculsionAsync(item, Settings.OlderEventRetryCount, Name))
                    {
                        logger.Debug($"Teams audit: Skipped matched event due to timings: {item}");
                        events = events.Where(a => a != item);
                    }
                }
            }

            if (!events.Any())
            {
                logger.Debug($"Teams audit: Skipped matched events due to timings for record {record}");
                // All candidates were dropped for timing, so the match is reported as Empty rather
                // than as the search result.
                return EventSearchResult.Empty;
            }

            if (events.Count() > 1)
            {
                logger.Debug($"Teams audit: Several log matches. Total: {events.Count()}");
            }

            // The closest event in time becomes the primary event, and all candidates become the
            // selected events.
            result.PrimaryEvent = events.FirstOrDefault();
            result.SelectedEvents = events.ToArray();
            // The result filter lists the chosen ids, for example events a and b give "id eq 'a'
            // or id eq 'b'".
            result.Filter = string.Join(
                " or ",
                events.Select(a => $"id eq '{a.GetId()}'"));

            if (logger.IsDebugEnabled)
            {
                logger.Debug($"Teams audit: log match. Total: {events.Count()} Initiator:{result.PrimaryEvent.Get("initiatorName")} Times: {lookupTime} {result.PrimaryEvent.Get("activityDateTime")}");
                logger.Debug($"Teams audit:  Record: {record.ToDerivedType<historyRecord>()} ");
                logger.Debug($"Teams audit:  Log: {result.PrimaryEvent.ToDerivedType<DataSchema.auditLogEvent>()} ");
            }

            return result;
        }

        private async Task<List<string>> GetTeamTargetIdsAsync(GraphObject record)
        {
            List<string> ids = new List<string>();

            // The record's own internal id is used first, then the last-state team with the same
            // original id.
            var internalId = record.GetInternalId() ?? await GetTeamInternalIdAsync(record.GetOriginalId());
            if (internalId != null)
            {
                ids.Add(internalId);
            }
            else if (record.GetNestedType() == BundleSchema.group.TypeName)
            {
                // A group with no known internal id returns an empty list, which makes the callers
                // stop matching.
                return ids;
            }

            // The original id is always added last for teams and channels, and after the internal
            // id for groups that have one.
            ids.Add(record.GetOriginalId());
            return ids;
        }

        /// <summary>
        /// Reads only the internalId property of the last-state team; yields null when no team is
        /// found.
        /// </summary>
        private async Task<string> GetTeamInternalIdAsync(string originalId) => (await lastStateReader.TryReadByOriginalIdAsync(BundleSchema.team.TypeName, originalId, ["internalId"]))?.Get<string>("internalId");

        /// <summary>
        /// Single quotes in the id are doubled so the value stays one quoted literal in the filter.
        /// </summary>
        private Task<GraphObject> GetTeamByInternalIdAsync(string internalId) => lastStateReader.FindFirstAsync(BundleSchema.team.TypeName, $"internalId eq '{internalId?.Replace("'", "''")}'");

        private static IEnumerable<GraphObject> RemoveUnknownInitiatorEvents(IEnumerable<GraphObject> events)
        {
            // Events with a null or empty initiatorId are dropped, and the result is materialized
            // so later checks do not re-run the filter.
            return events.Where(e => !string.IsNullOrEmpty(e.Get<string>("initiatorId"))).ToArray();
        }
    }
}

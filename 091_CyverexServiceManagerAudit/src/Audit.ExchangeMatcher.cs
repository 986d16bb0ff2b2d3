/*
 * Matches Exchange Online history records (mailboxes, CAS mailboxes, Graph users and groups) to
 * entries in a searched audit log. MatchAsync tries one time frame and, if nothing matched,
 * retries once with a frame widened by IncreaseFrameAsync. For mailboxes, MatchFrameAsync walks a
 * chain of strategies (admin-unit Azure logs, Exchange admin logs, mapped user Azure logs, then
 * system-change allocation) and stops at the first match. Every log query builds an OData-style
 * filter string, wraps it with BuildLogFilter and passes it to MatchLogsAsync. MatchLogsAsync
 * drops principal, excluded, weakly matching and badly timed events, then picks the event closest
 * in time as the primary event.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit
{
    public class ExchangeMatcher : DefaultLogMatcher
    {
        /// <summary>
        /// Pairs of mailbox property name to Graph user property name, used to turn a mailbox
        /// change into user-side property names. Keys repeat, so one mailbox property can map to
        /// several user properties.
        /// </summary>
        private readonly KeyValuePair<string, string>[] mbxToUserPropsMap;
        private readonly IManagementSystems managementSystems;

        /// <summary>
        /// Every dependency except managementSystems goes straight to the base matcher, which
        /// supplies Settings, logger, SearchLogsAsync, BuildLogFilter and the other shared helpers
        /// used below.
        /// </summary>
        public ExchangeMatcher(ILog logger, ILinkLookupService linkLookupService
            , IAnnotationLookup annotationLookup, IRequestService requestService, IManagementSystems managementSystems, IOptions<AuditSettings> settings, IQueryFactory queryFactory)
            : base(linkLookupService, requestService, settings, queryFactory, annotationLookup, logger)
        {
            // For example, a modified "primarySmtpAddress" maps to userPrincipalName, mail and
            // proxyAddresses, because the same address change can show up under any of those user
            // properties.
            mbxToUserPropsMap = new KeyValuePair<string, string>[]
            {
                new("displayName", "displayName"),
                new("city", "city"),
                new("department", "department"),
                new("firstName", "givenName"),
                new("lastName", "surname"),
                new("office", "officeLocation"),
                new("phone", "businessPhones"),
                new("postalCode", "postalCode"),
                new("stateOrProvince", "state"),
                new("title", "jobTitle"),
                new("emailAddresses", "userPrincipalName"),
                new("emailAddresses", "proxyAddresses"),
                new("emailAddresses", "mail"),
                new("primarySmtpAddress", "userPrincipalName"),
                new("primarySmtpAddress", "mail"),
                new("primarySmtpAddress", "proxyAddresses"),
                new("userPrincipalName", "userPrincipalName")
            };
            this.managementSystems = managementSystems;
        }
        /// <summary>
        /// This value is also the key passed to the discovery result's exclusion calls, so it
        /// scopes exclusions to this matcher.
        /// </summary>
        public override string Name => "EXO";

        /// <summary>
        /// Runs at most two searches: one with the default frame from Settings and, only if that
        /// finds no match, one more with the widened frame.
        /// </summary>
        public override async Task<EventSearchResult> MatchAsync(GraphObject record, DiscoveryResult discoveryResult, bool forced)
        {
            TimeFrame frame = new(Settings);

            var matchResult = await MatchFrameAsync(record, discoveryResult, frame);

            if (!matchResult.Matched)
            {
                // A null frame means the frame cannot be widened, so the unmatched first result is
                // returned.
                frame = await IncreaseFrameAsync(record, discoveryResult, frame);

                if (frame != null)
                    matchResult = await MatchFrameAsync(record, discoveryResult, frame);
            }

            return matchResult;
        }

        /// <summary>
        /// Only these four nested types are accepted, and the check is done on the record alone,
        /// with no lookup.
        /// </summary>
        public override Task<bool> CanHandleAsync(GraphObject record)
        {
            var nested = record.GetNestedType();
            return Task.FromResult(nested == "microsoft.graph.group" || nested == "microsoft.graph.user" ||
                nested == "microsoft.exo.mailbox" || nested == "microsoft.exo.casMailbox");
        }

        /// <summary>
        /// An event counts as a system event only when it exists and its principal is one of the
        /// two named Microsoft service principals.
        /// </summary>
        public override bool IsSystemEvent(EventSearchResult matchResult)
        {
            var evnt = matchResult.PrimaryEvent;
            return evnt != null && (EventHelper.IsPrincipalEvent(evnt, "Microsoft Substrate Management")
                || EventHelper.IsPrincipalEvent(evnt, "Office 365 Exchange Online"));
        }

        /// <summary>
        /// Each strategy runs only while nothing has matched yet, so the order sets precedence.
        /// Record types other than the four handled ones fall through and return Empty.
        /// </summary>
        private async Task<EventSearchResult> MatchFrameAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            var matchResult = EventSearchResult.Empty;
            var nested = record.GetNestedType();

            if (nested == "microsoft.exo.mailbox" || nested == "microsoft.exo.casMailbox")
            {
                // Admin-unit changes are tried first because their events are logged against the
                // administrative unit rather than the mailbox, so the mailbox searches would not
                // find them.
                if (IsAdminUnitUpdate(record))
                    matchResult = await MatchAdminUnitAzureLogsAsync(record, discoveryResult, frame);

                if (!matchResult.Matched)
                    matchResult = await MatchMailboxLogsAsync(record, discoveryResult, frame);

                if (!matchResult.Matched)
                    matchResult = await MatchMappedUserAzureLogsAsync(record, discoveryResult, frame);

                // The last fallback needs no log search: it allocates the change as a system
                // change when the base class classifies it as one.
                if (!matchResult.Matched)
                    matchResult = MatchSystemChangeLogs(discoveryResult, record);
            }
            else if (nested == "microsoft.graph.group")
                matchResult = await MatchGroupLogsAsync(record, discoveryResult, frame);
            else if (nested == "microsoft.graph.user")
                matchResult = await MatchUserExoLogsAsync(record, discoveryResult, frame);

            return matchResult;
        }

        /// <summary>
        /// True only for modified records whose modified properties include objectLocations or
        /// administrativeUnits, compared with PropName.IsNameEqual.
        /// </summary>
        private bool IsAdminUnitUpdate(GraphObject record)
        {
            var changeType = record.GetChangeType();
            var modProps = record.GetModifiedProps();

            if (changeType != objectChangeType.modified || (modProps != null && modProps.Count() == 0))
                return false;

            return modProps.Any(a => PropName.IsNameEqual(a, "objectLocations")
                || PropName.IsNameEqual(a, "administrativeUnits"));
        }

        /// <summary>
        /// Searches Azure logs for "members" changes on the affected administrative units,
        /// restricted to events linked to this mailbox's original id. Exclusion validation is
        /// turned off for this search.
        /// </summary>
        private async Task<EventSearchResult> MatchAdminUnitAzureLogsAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            //we want more frame before real events are logged
            frame = frame.WithMaxExternalLow();
            List<string> modConnectedIds = [];

            // Units linked or unlinked through objectLocations both count, since either direction
            // is a membership change.
            var links = RecordHelper.GetSoftLinks("microsoft.graph.administrativeUnit", record, "objectLocations");
            if (links.Added.Any())
                modConnectedIds.AddRange(links.Added.Select(a => a.GetId()));
            if (links.Removed.Any())
                modConnectedIds.AddRange(links.Removed.Select(a => a.GetId()));

            // Missing added or removed lists become empty sequences, so the set differences below
            // still work.
            var admins = record.Get<IEnumerable<string>>(HistoryRecordProps.MakeAdded("administrativeUnits"), null) ?? [];
            var removed = record.Get<IEnumerable<string>>(HistoryRecordProps.MakeRemoved("administrativeUnits"), null) ?? [];
            // Only the symmetric difference is kept. For example, added [A, B] and removed [B, C]
            // give A and C, because B was both added and removed.
            modConnectedIds.AddRange(admins.Except(removed));
            modConnectedIds.AddRange(removed.Except(admins));

            // The mailbox is the linked target of the unit's membership event, so it filters the
            // link, while the unit ids above serve as the searched targets.
            var targetFilter = EventHelper.BuildLinkFilter([record.GetOriginalId()]);

            var result = await MatchAzureLogsAsync(record, ["members"], modConnectedIds, discoveryResult, "microsoft.graph.administrativeUnit"
                , targetFilter, frame, false);

            return result;
        }

        /// <summary>
        /// Finds Azure user events for mailbox changes that Exchange wrote through to the linked
        /// user object. It returns Empty unless the record is modified and at least one modified
        /// property has an entry in the map.
        /// </summary>
        private async Task<EventSearchResult> MatchMappedUserAzureLogsAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            var changeType = record.GetChangeType();
            var modProps = record.GetModifiedProps();

            if (changeType != objectChangeType.modified || (modProps != null && modProps.Count() == 0))
                return EventSearchResult.Empty;

            // Each modified property is expanded through every matching map entry, and Distinct
            // removes repeats. For example, emailAddresses plus primarySmtpAddress give
            // userPrincipalName, proxyAddresses and mail once each.
            var mappedProps = modProps.SelectMany(mp => mbxToUserPropsMap.Where(map => PropName.IsNameEqual(mp, map.Key)).Select(a => a.Value).Where(a => a != null)).Distinct().ToArray();

            if (!mappedProps.Any())
                return EventSearchResult.Empty;

            //we want more frame before real events are logged
            frame = frame.WithMaxExternalLow();

            // Searches by the mailbox's original id as a Graph user, with the base ModifiedFilter,
            // and keeps exclusion validation on.
            var result = await MatchAzureLogsAsync(record, mappedProps, [record.GetOriginalId()], discoveryResult, "microsoft.graph.user"
                , ModifiedFilter, frame, true);

            return result;
        }

        /// <summary>
        /// Tries Exchange admin logs for the mailbox, then for the user with a widened frame. For
        /// deletes, creates and restores it falls back to Azure user logs. A modified record with
        /// no Exchange match returns the unmatched result.
        /// </summary>
        private async Task<EventSearchResult> MatchMailboxLogsAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            var types = GetChangeTypes(record);

            // Property matching is not required here, so any surviving event can match.
            var result = await MatchExoAdminLogsAsync(record, discoveryResult, "microsoft.exo.mailbox", types, false, null, frame);

            if (!result.Matched)
                result = await MatchExoAdminLogsAsync(record, discoveryResult, "microsoft.graph.user", types, false, null, frame.WithMaxExternalLow());

            if (result == null || !result.Matched)
            {
                // A license assignment or removal can cause the mailbox to be created or deleted,
                // so license events are accepted next to the plain directory operations.
                var assignedLicenseFilter = "(activityDisplayName eq 'Change user license') or (operation eq 'Update' and modifiedProperties/any(i:i eq 'AssignedLicense'))";

                var changeType = record.GetChangeType();

                // Deletes accept Delete operations, while creates and restores accept Add or
                // Restore, because a restore can appear as either change type.
                if (changeType == objectChangeType.deleted)
                {
                    var opDeleteOperator = "operation eq 'Delete'";

                    var assignedAndDelete = $"({assignedLicenseFilter} or {opDeleteOperator})";

                    result = await MatchUserAzureLogsAsync(record, record.GetModifiedProps(),
                        discoveryResult, assignedAndDelete, frame.WithMaxExternalLow());
                }
                else if (changeType == objectChangeType.created || changeType == objectChangeType.undeleted)
                {
                    var opAddOperator = "operation eq 'Add'";
                    var opRestoreOperator = "operation eq 'Restore'";

                    var assignedAndAddRestore = $"({assignedLicenseFilter} or {opAddOperator} or {opRestoreOperator})";

                    result = await MatchUserAzureLogsAsync(record, record.GetModifiedProps(),
                        discoveryResult, assignedAndAddRestore, frame.WithMaxExternalLow());
                }
            }

            return result;
        }

        /// <summary>
        /// Does not query logs. The base class decides whether the record is a system change and,
        /// if so, builds the result.
        /// </summary>
        private EventSearchResult MatchSystemChangeLogs(DiscoveryResult discoveryResult, GraphObject record)
        {
            if (!IsSystemChange(record))
                return EventSearchResult.Empty;

            return AllocateSystemChange(discoveryResult, record);
        }

        /// <summary>
        /// Searches Exchange admin logs for the group with property matching required and a widened
        /// frame.
        /// </summary>
        private async Task<EventSearchResult> MatchGroupLogsAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            string extraFilter;
            List<string> events = new List<string>();

            //if both before and after modified, do not discount before
            if (record.GetChangeType() == objectChangeType.modified && record.HasAnyModified("members"))
            {
                // Each added or removed member yields its own link filter, and they are ORed below
                // so any member's event can match.
                var links = RecordHelper.GetEntityLinks(record, "members");

                events.AddRange(links.Filters);
            }

            // Without member changes, only events with no linked target are accepted, which keeps
            // role-change events out of the match.
            if (events.Any())
                extraFilter = "(" + string.Join(" or ", events) + ")";
            else
                extraFilter = "linkedTargetId eq null"; //there can be other events due to role changes thus

            // propMatchRequired is true, so for modified groups an event must share at least one
            // modified property.
            var result = await MatchExoAdminLogsAsync(record, discoveryResult, "microsoft.graph.group"
                , GetChangeTypes(record), true, extraFilter, frame.WithMaxExternalLow());

            return result;
        }

        /// <summary>
        /// Tries user-type Exchange admin events with a widened frame, then mailbox-type events
        /// with the unwidened frame, both limited to events with no linked target and requiring
        /// property matches.
        /// </summary>
        private async Task<EventSearchResult> MatchUserExoLogsAsync(GraphObject record, DiscoveryResult discoveryResult, TimeFrame frame)
        {
            var types = GetChangeTypes(record);

            string extraFilter = "linkedTargetId eq null"; //there can be other events due to role changes thus

            var result = await MatchExoAdminLogsAsync(record, discoveryResult, "microsoft.graph.user", types, true
                , extraFilter, frame.WithMaxExternalLow());

            if (!result.Matched)
                result = await MatchExoAdminLogsAsync(record, discoveryResult, "microsoft.exo.mailbox", types, true, extraFilter, frame);

            return result;
        }

        /// <summary>
        /// Created and undeleted are treated as one group because either log change type can stand
        /// for the record's change. Unknown change types give an empty set, which leaves the
        /// change-type clause out of the filter.
        /// </summary>
        private IEnumerable<objectChangeType> GetChangeTypes(GraphObject record)
        {
            return record.GetChangeType() switch
            {
                objectChangeType.created or objectChangeType.undeleted => [objectChangeType.created, objectChangeType.undeleted],
                objectChangeType.deleted => [objectChangeType.deleted],
                objectChangeType.modified => [objectChangeType.modified],
                _ => []
            };
        }

        /// <summary>
        /// Searches Azure user events for the record's own original id, leaving validateExclusion
        /// at its default of true.
        /// </summary>
        private Task<EventSearchResult> MatchUserAzureLogsAsync(GraphObject record, IEnumerable<string> modProps,
            DiscoveryResult discoveryResult, string extraFilter, TimeFrame frame)
        {
            return MatchAzureLogsAsync(record, modProps, [record.GetOriginalId()]
                , discoveryResult, "microsoft.graph.user", extraFilter, frame);
        }

        /// <summary>
        /// Builds the Azure-side filter: recordType 1000 and the target type, plus any extra
        /// clause, all ANDed. Property matching is never required for these searches.
        /// </summary>
        private async Task<EventSearchResult> MatchAzureLogsAsync(GraphObject record, IEnumerable<string> modifiedProps,
            IEnumerable<string> targetIds, DiscoveryResult discoveryResult, string targetType, string extraFilter, TimeFrame frame, bool validateExclusion = true)
        {
            var azureElements = new List<string>
            {
                "recordType eq 1000"
            };

            //avoid fetching events that are not supposed to be
            azureElements.Add("targetType eq '" + targetType + "'");

            if (!string.IsNullOrEmpty(extraFilter))
                azureElements.Add(extraFilter);

            // For example: "recordType eq 1000 and targetType eq 'microsoft.graph.user' and (…)".
            // BuildLogFilter then scopes it to the managed system, the target ids and the time
            // frame.
            string jsonFilter = string.Join(" and ", azureElements);

            string azureFilter = BuildLogFilter(record, record.GetManagedSystemId(), targetIds, jsonFilter, frame);

            return await MatchLogsAsync(record, modifiedProps, azureFilter, discoveryResult, false, validateExclusion);
        }

        /// <summary>
        /// Builds the Exchange admin-side filter: recordType 1, the object type, an ORed
        /// change-type clause and any extra clause, for the record's original id only.
        /// </summary>
        private async Task<EventSearchResult> MatchExoAdminLogsAsync(GraphObject record, DiscoveryResult discoveryResult,
            string objectType, IEnumerable<objectChangeType> changeTypes, bool propMatchRequired, string extraFilter, TimeFrame frame)
        {
            var exoElements = new List<string>
            {
                "recordType eq 1"
            };
            //avoid fetching events that are not supposed to be
            exoElements.Add("targetType eq '" + objectType + "'");

            // For example, created gives "(changeType eq 'created' or changeType eq 'undeleted')".
            if (changeTypes != null && changeTypes.Any())
                exoElements.Add("(" + string.Join(" or ", changeTypes.Select(type => $"changeType eq '{type}'")) + ")");

            if (!string.IsNullOrEmpty(extraFilter))
                exoElements.Add(extraFilter);

            string jsonFilter = string.Join(" and ", exoElements);

            string exoFilter = BuildLogFilter(record, record.GetManagedSystemId()
                , [record.GetOriginalId()], jsonFilter, frame);

            // Exclusion and timing checks apply only to modified or unspecified change types.
            // Creates, restores and deletes skip them.
            var validateExclusion = changeTypes?.Any() != true || changeTypes.All(a => a == objectChangeType.modified);

            var matchLogResult = await MatchLogsAsync(record, record.GetModifiedProps(), exoFilter, discoveryResult
                , propMatchRequired, validateExclusion);

            return matchLogResult;
        }

        /// <summary>
        /// Narrows the search hits to one result. It removes principal and already-excluded events,
        /// keeps the best property matches for modified records, and drops older events once their
        /// retry count runs out. The survivors are ordered by distance from the reference time.
        /// </summary>
        private async Task<EventSearchResult> MatchLogsAsync(GraphObject record, IEnumerable<string> modifiedProps,
            string filter, DiscoveryResult discoveryResult, bool propMatchRequired, bool checkExclusion = true)
        {
            EventSearchResult result = await SearchLogsAsync(filter);

            // With no hits the search result is returned untouched.
            if (!result.SelectedEvents.Any())
                return result;

            // The reference time is the record's creation time. When an Exchange audit time exists
            // it becomes the midpoint, for example 10:00 and 10:04 give 10:02.
            var dateValue = record.Get<DateTime>("createdDateTime");
            var lookupTime = dateValue;

            //if we have operation date in exchange (modification case)
            var auditDateTime = record.Get<DateTime>("auditDateTime");
            if (auditDateTime != default)
            {
                lookupTime = new((auditDateTime.Ticks + dateValue.Ticks) / 2);
            }

            // Principal events are removed from the working set, but selectedEvents keeps every
            // hit for the later timing comparison.
            IEnumerable<GraphObject> events = EventHelper.RemovePrincipalEvents(result.SelectedEvents);
            var selectedEvents = result.SelectedEvents;

            if (checkExclusion)
            {
                // Each excluded event is removed with a further Where on the lazy sequence, so the
                // predicates add up and run when the sequence is enumerated.
                foreach (var item in selectedEvents)
                {
                    if (await discoveryResult.IsExcludedEventAsync(item, Name))
                        events = events.Where(a => a != item);
                }
            }

            // If every hit was removed, the original search result is returned as it is, not
            // Empty.
            if (!events.Any())
                return result;

            // Only modified records are property-matched. Creates and deletes keep every remaining
            // event.
            if (record.GetChangeType() == objectChangeType.modified)
            {
                // Keeps the events sharing the most modified properties. When no event shares any
                // and matching is required, there is no match.
                var (propMatches, propMatchedEvents) = EventHelper.SelectMaxPropMatches(events, modifiedProps, false);
                if (propMatchRequired && propMatches == 0)
                {
                    logger.Debug($"EXO audit: No props match for record {record}");
                    return EventSearchResult.Empty;
                }

                events = propMatchedEvents;
            }

            // Ranks by absolute distance from the reference time, so the closest event comes first
            // in either direction. This ordering supplies PrimaryEvent: the closest event that the
            // timing check below leaves selected.
            var ordered = events.OrderBy(item => Math.Abs((item.Get<DateTime>("activityDateTime") - lookupTime).Ticks));

            //if all the events by diverge are considered closer (or pointing to) the modification, discount the current one
            if (checkExclusion)
            {
                // An older event is dropped only when no hit at all is newer than the reference
                // time and the discovery result reports that the retry count from Settings has
                // been reached. Until then the older event stays selected.
                foreach (var item in ordered)
                {
                    if (item.Get<DateTime>("activityDateTime") < lookupTime)
                    {
                        if (!selectedEvents.Any(a => a.Get<DateTime>("activityDateTime") > lookupTime))
                        {
                            //we have retried a couple of times, but still have the older one (and we do not have any closer)
                            if (await discoveryResult.SetCountedExculsionAsync(item, Settings.OlderEventRetryCount, Name))
                            {
                                logger.Debug($"EXO audit: Skipped matched event due to timings: {item}");
                                events = events.Where(a => a != item);
                            }
                        }
                    }
                }
            }

            // Reaching here with nothing left means the timing check removed all remaining events.
            if (!events.Any())
            {
                logger.Debug($"EXO audit: Skipped matched events due to timings for record {record}");
                return EventSearchResult.Empty;
            }

            if (events.Count() > 1)
                logger.Debug($"EXO audit: Several log matches. Total: {events.Count()}");

            // ordered was built before the timing removals, so the first entry still present in
            // events is the closest surviving event.
            result.PrimaryEvent = ordered.FirstOrDefault(events.Contains);
            result.SelectedEvents = events.ToArray();
            // The filter pins each selected event by id, for example "id eq 'a' or id eq 'b'".
            result.Filter = string.Join(" or ", events.Select(a => $"id eq '{a.GetId()}'"));

            // The debug lines assume PrimaryEvent is set, which holds because events is non-empty
            // at this point.
            if (logger.IsDebugEnabled)
            {
                logger.Debug($"EXO audit: log match. Total: {events.Count()} Initiator:{result.PrimaryEvent.Get("initiatorName")} Times: {lookupTime} {result.PrimaryEvent.Get("activityDateTime")}");
                logger.Debug($"EXO audit:  Record: {record.ToDerivedType<historyRecord>()} ");
                logger.Debug($"EXO audit:  Log: {result.PrimaryEvent.ToDerivedType<auditLogEvent>()} ");
            }

            return result;
        }
    }
}

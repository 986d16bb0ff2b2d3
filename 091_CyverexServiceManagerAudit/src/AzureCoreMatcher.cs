/*
 * Correlates Azure AD change records with audit log events. Each record becomes a filter over log
 * events, which is searched through the base matcher, and the results are ranked. MatchAsync tries
 * one time frame and, if that fails, one widened frame. Each frame first runs the type-specific
 * Azure path and then, for app role assignments and scoped role memberships, a search through the
 * parent object. The Azure path chooses a role definition, domain, link, admin unit, app role,
 * authentication setting or generic matcher by record type and changed properties. Most of these
 * end in MatchAzureLogsAsync, which applies exclusions, the post filter, property selection, time
 * ordering and postponement. Target ids come from stored last state, and supplementary backup
 * properties are cached per type.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Audit
{
    /// <summary>
    /// Azure AD directory objects matcher.
    /// </summary>
    public class AzureCoreMatcher : DefaultLogMatcher
    {
        /// <summary>
        /// Resolves entity types by name for the directory object set, the category checks and the
        /// backup template lookup.
        /// </summary>
        private readonly ISchema schema;
        /// <summary>
        /// Reads the last stored state of role definitions, app role assignments, scoped role
        /// memberships and directory roles. Their ids are needed for log filters and are not all
        /// carried on the change record itself.
        /// </summary>
        private readonly ILastStateReader lastStateReader;
        private readonly IAuditIdentityLookup auditIdentityLookup;
        private readonly IDefaultBackupJobs defaultBackupJobs;
        /// <summary>
        /// Per-type cache of supplementary backup property names, filled lazily by
        /// GetSupplementaryBackupPropsAsync. Being a ConcurrentDictionary, it can be read and
        /// filled by overlapping async calls without explicit locks.
        /// </summary>
        private readonly ConcurrentDictionary<string, ISet<string>> supplementaryProps = new ();
        /// <summary>
        /// Entity types in the schema hierarchy of directoryObject. A type found here counts as
        /// supported even when GetAzureCategory has no category for it.
        /// </summary>
        private readonly HashSet<IEdmEntityType> dirObjTypes;
        /// <summary>
        /// User properties that, when they are the only modified ones, send a user modification to
        /// MatchUserAthSettingsAsync before the generic match.
        /// </summary>
        private readonly string[] authCapsProps;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureCoreMatcher"/> class.
        /// </summary>
        /// <param name="schema">Schema.</param>
        /// <param name="lastStateReader">Last state reader.</param>
        /// <param name="linkLookupService">Link lookup service.</param>
        /// <param name="defaultBackupJobs">Default backup jobs.</param>
        /// <param name="requestService">Request service.</param>
        /// <param name="annotationLookup">Annotation lookup.</param>
        /// <param name="settings">Settings.</param>
        /// <param name="auditIdentityLookup">Audit identity lookup.</param>
        /// <param name="queryFactory">Query factory.</param>
        /// <param name="logger">Logger.</param>
        public AzureCoreMatcher(
            ISchema schema,
            ILastStateReader lastStateReader,
            ILinkLookupService linkLookupService,
            IDefaultBackupJobs defaultBackupJobs,
            IRequestService requestService,
            IAnnotationLookup annotationLookup,
            IOptions<AuditSettings> settings,
            IAuditIdentityLookup auditIdentityLookup,
            IQueryFactory queryFactory,
            ILog logger)
            : base(
                linkLookupService,
                requestService,
                settings,
                queryFactory,
                annotationLookup,
                logger)
        {
            this.schema = schema;
            this.lastStateReader = lastStateReader;
            this.auditIdentityLookup = auditIdentityLookup;
            this.defaultBackupJobs = defaultBackupJobs;
            // The hierarchy is resolved once per instance, so IsSupportedType needs only a hash
            // set lookup for each record.
            this.dirObjTypes = schema.GetTypeHierarchy(
                schema.GetEntityType("microsoft.graph.directoryObject"),
                true).
                OfType<IEdmEntityType>().
                ToHashSet();

            authCapsProps = new string[]
            {
                "va_isSsprRegistered",
                "va_isSsprEnabled",
                "va_isSsprCapable",
                "va_isMfaRegistered",
                "va_isMfaCapable",
            };
        }

        /// <inheritdoc/>
        public override string Name => "AzureAD";

        /// <inheritdoc/>
        public override async Task<EventSearchResult> MatchAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            bool forced = false)
        {
            // The first frame comes from the audit settings. IncreaseFrameAsync may return null
            // when no wider frame is available; the unmatched first result is then returned. Only
            // one widening step is tried per call.
            var lookupFrame = new TimeFrame(this.Settings);
            var result = await MatchFrameAsync(record, discoveryResult, lookupFrame);
            if (!result.Matched)
            {
                lookupFrame = await IncreaseFrameAsync(
                    record,
                    discoveryResult,
                    lookupFrame);
                if (lookupFrame != null)
                    result = await MatchFrameAsync(record, discoveryResult, lookupFrame);
            }

            return result;
        }

        /// <inheritdoc/>
        public override Task<bool> CanHandleAsync(GraphObject record)
        {
            // Records with no nested type, or one outside the microsoft.graph namespace, are
            // refused before any schema lookup.
            var nestedType = record.GetNestedType();
            if (nestedType == null || !nestedType.StartsWith("microsoft.graph"))
                return Task.FromResult(false);

            if (IsSupportedType(nestedType))
                return Task.FromResult(true);

            // Unsupported types are still accepted when they are contained targets, because
            // MatchFrameAsync can match them through their parent object.
            return Task.FromResult(IsAzureContainedTarget(record));
        }

        private async Task<EventSearchResult> MatchFrameAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            // The direct match runs first. The parent lookup is only a fallback, so a record
            // matched directly never has its parent searched.
            var result = await MatchAzureAsync(
                record, discoveryResult, frame);
            if (!result.Matched)
            {
                var parentId = GetContainedLinkParent(record);
                if (parentId != null)
                {
                    result = await MatchContainedAsync(
                        record, discoveryResult, parentId, frame);
                }
            }

            return result;
        }

        private async Task<EventSearchResult> MatchAzureAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            var objectType = record.GetNestedType();
            var originalId = record.GetOriginalId();
            // Unsupported types get an empty result here. App role assignments and scoped role
            // memberships can still be matched by the caller through their parent.
            if (!IsSupportedType(objectType))
                return EventSearchResult.Empty;

            // Detect role definition changes first.
            if (objectType == "microsoft.graph.unifiedRoleDefinition")
                return await MatchRoleDefintionsAsync(record, discoveryResult, frame);

            // Detect domain changes first.
            if (objectType == "microsoft.graph.domain")
                return await MatchDomainsAsync(record, discoveryResult, frame);

            // Perform type-specific matching.
            var modifiedProps = record.GetModifiedProps();
            // Equal counts mean every modified property is a link property, so the record is a
            // pure link change. If both arrays are empty, All is true on the empty array and no
            // match is returned at this point. Changes made only of back links are not matched
            // from this side.
            var linkProps = this.GetLinkPropsInfo(record);
            if (linkProps.Length == modifiedProps.Length)
            {
                if (linkProps.All(l => l.IsBackLink))
                    return EventSearchResult.Empty;
                return await MatchAzureLinksAsync(
                    record, linkProps, discoveryResult, frame);
            }

            // The special cases below apply only to modifications and are checked in order: admin
            // unit location, app role assignments, then authentication settings for users. An
            // unmatched authentication-settings attempt falls through to the generic match; the
            // other two decide the result outright.
            var changeType = record.GetChangeType();
            if (changeType == objectChangeType.modified && IsLocationUpdate(record, modifiedProps))
                return await MatchAdminUnitLogsAsync(record, discoveryResult, frame);

            if (changeType == objectChangeType.modified && IsRoleAssignmentUpdate(modifiedProps))
                return await MatchAppRolesLogsAsync(record, discoveryResult, frame);

            if (changeType == objectChangeType.modified &&
                objectType == "microsoft.graph.user" &&
                IsAuthSettingsUpdate(modifiedProps))
            {
                var result = await MatchUserAthSettingsAsync(
                    record, discoveryResult, frame);
                if (result.Matched)
                    return result;
            }

            return await MatchAzureNonLinkedAsync(
                record,
                discoveryResult,
                frame,
                changeType,
                true);
        }

        /// <summary>
        /// Generic match for records not handled by a special case. It searches by change type
        /// without linked targets, then retries once for changes made only of supplementary backup
        /// properties.
        /// </summary>
        private async Task<EventSearchResult> MatchAzureNonLinkedAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            TimeFrame frame,
            objectChangeType changeType,
            bool checkExclusions)
        {
            var nestedType = record.GetNestedType();
            var modifiedProps = record.GetModifiedProps();

            var changeTypeFilter = GetChangeTypeFilter(record, changeType);
            // The target ids can hold more than the original id. For example, a directory role
            // also gets its template id, and app role assignments use ids from their stored state
            // instead.
            var ids = await GetTargetIdsAsync(nestedType, record.GetOriginalId());
            var filter = BuildLogFilter(
                record,
                record.GetManagedSystemId(),
                ids,
                Filter.And(
                    this.NullLinkFilter,
                    changeTypeFilter),
                frame);

            var result = await MatchAzureLogsAsync(
                record,
                record.GetModifiedProps(),
                filter,
                discoveryResult,
                false,
                PostFilter,
                checkExclusions);

            // A modification is retried against created-type events in the same frame, without
            // exclusion checks, when every modified property is supplementary and none lost a
            // value. Example: modified {a, b} and supplementary {a, b, c} with no removed values
            // trigger the retry. A removed value on b, or a modified property d, prevents it.
            if (!result.Matched &&
                changeType == objectChangeType.modified)
            {
                var supplementaryProps = await GetSupplementaryBackupPropsAsync(
                    nestedType);
                if (supplementaryProps.Any() &&
                    modifiedProps.All(a =>
                        supplementaryProps.Contains(a) &&
                        !record.HasRemoveValue(a)))
                {
                    changeTypeFilter = GetChangeTypeFilter(
                        record,
                        objectChangeType.created);

                    filter = Filter.And(
                        this.NullLinkFilter,
                        BuildLogFilter(
                            record,
                            record.GetManagedSystemId(),
                            ids,
                            Filter.And(
                                this.NullLinkFilter,
                                changeTypeFilter),
                            frame));

                    result = await MatchAzureLogsAsync(
                        record,
                        record.GetModifiedProps(),
                        filter,
                        discoveryResult,
                        false,
                        PostFilter,
                        false);
                }
            }

            return result;
        }

        private string GetChangeTypeFilter(
            GraphObject record,
            objectChangeType changeType)
        {
            // Maps a change type to the base matcher's filter. Change types not listed return an
            // empty string.
            switch (changeType)
            {
                case objectChangeType.created:
                    return this.CreatedFilter;
                case objectChangeType.deleted:
                    return this.DeletedFilter;
                case objectChangeType.modified:
                    return this.ModifiedFilter;
                // An undeleted object is searched as created. If createdDateTime is not among the
                // modified properties, restored events are searched as well. A null property list
                // also counts as not containing it, because of the ?. and != true checks.
                case objectChangeType.undeleted:
                    var filter = this.CreatedFilter;
                    if (record.GetModifiedProps()?.Contains("createdDateTime") != true)
                        filter = Filter.Or(filter, this.UndeletedFilter);

                    return filter;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Custom role definitions are matched by name and built-in ones by role ids. Both are
        /// narrowed by the principals of added or removed eligible and active assignments, and two
        /// wider retries follow when the first search fails.
        /// </summary>
        private async Task<EventSearchResult> MatchRoleDefintionsAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            // Get last state.
            var state = await lastStateReader.TryReadByOriginalIdAsync(
                "microsoft.graph.unifiedRoleDefinition",
                record.GetOriginalId(),
                new string[]
                {
                    "templateId",
                    "isBuiltIn",
                });

            // Without stored state the built-in flag and template id are unknown, so no search is
            // attempted.
            if (state == null)
                return EventSearchResult.Empty;

            var filters = new List<string>()
            {
                this.GetChangeTypeFilter(record, record.GetChangeType()),
            };

            var tenantId = record.GetManagedSystemId();
            var roleIds = new List<string>();

            // A missing isBuiltIn value reads as false, so such roles take the name path.
            if (!state.Get("isBuiltIn", false))
            {
                // Match by name.
                var roleNames = new HashSet<string>();
                // Collects every non-empty name from the added and removed objectName and
                // displayName values and from targetObjectName. The set drops duplicates, so a
                // rename contributes both the old and the new name once each.
                var extractName = new System.Action<string>((propName) =>
                {
                    var name = record.Get<string>(propName);
                    if (!string.IsNullOrEmpty(name))
                        _ = roleNames.Add(name);
                });

                extractName(HistoryRecordProps.MakeAdded("objectName"));
                extractName(HistoryRecordProps.MakeRemoved("objectName"));

                extractName(HistoryRecordProps.MakeAdded("displayName"));
                extractName(HistoryRecordProps.MakeRemoved("displayName"));

                extractName("targetObjectName");

                if (!roleNames.Any())
                    return EventSearchResult.Empty;

                // Example: names {R1, R2} give "targetName eq 'R1' or targetName eq 'R2'", each
                // value passed through UriHelper.EscapeValue first. On this path roleIds stays
                // empty.
                var nameFilter = string.Join(
                    " or ",
                    roleNames.Select(a =>
                        $"targetName eq '{UriHelper.EscapeValue(a)}'"));

                filters.Add(nameFilter);
            }
            else
            {
                // Built-in roles use the template id as a target id. When the live role for that
                // template exists in the tenant, its original id is added too.
                var templateId = state?.Get<string>("templateId");
                if (!string.IsNullOrEmpty(templateId))
                {
                    var role = await auditIdentityLookup.ReadLiveRoleAsync(
                        tenantId,
                        templateId);

                    if (role != null)
                        roleIds.Add(role.GetOriginalId());

                    roleIds.Add(templateId);
                }

                if (!roleIds.Any())
                    return EventSearchResult.Empty;
            }

            // Added and removed principals are kept apart because the last retry picks the
            // undeleted or deleted filter by which list is non-empty. Scope ids from both sides
            // are pooled.
            var addedLinkIds = new List<string>();
            var removedLinkIds = new List<string>();

            var scopeIds = new List<string>();

            // For each assignment the principal id comes from principalId, or else from
            // principal.id, and assignments with neither are dropped. directoryScope.id is
            // collected whenever present.
            var extractAssignments = new System.Action<string, bool>(
                (propName, added) =>
                {
                    propName = added ?
                        HistoryRecordProps.MakeAdded(propName) :
                        HistoryRecordProps.MakeRemoved(propName);

                    var links = added ? addedLinkIds : removedLinkIds;
                    var assignments = record.GetAsGraphCollection(propName);
                    if (assignments != null &&
                        assignments.Any())
                    {
                        links.AddRange(
                            assignments.Select(
                                a => a.Get<string>("principalId") ??
                                a.GetNested<string>("principal", "id")).
                                Where(l => l != null));

                        scopeIds.
                        AddRange(
                            assignments.Select(
                                a => a.GetNested<string>(
                                    "directoryScope", "id")).
                            Where(n => n != null));
                    }
                });

            // Get added eligible role assignments.
            extractAssignments("va_eligibleAssignmentsList", true);

            // Get added active role assignments.
            extractAssignments("va_activeAssignmentsList", true);

            // Get removed eligible role assignments.
            extractAssignments("va_eligibleAssignmentsList", false);

            // Get removed active role assignments.
            extractAssignments("va_activeAssignmentsList", false);

            // Perform initial match.
            var modifiedProps = record.GetModifiedProps();
            var linkFilter = EventHelper.BuildLinkFilter(
                addedLinkIds.Concat(removedLinkIds));

            // First attempt: role ids as targets, the change type filter, the name filter when
            // present, and links to any principal. No property match is required.
            var result = await BuildFilterAndMatchAsync(
                record,
                roleIds,
                filters.Append(linkFilter),
                frame,
                modifiedProps,
                discoveryResult,
                false,
                PostFilter);

            // Second attempt targets the directory scopes instead and accepts links to either the
            // role ids or the principals.
            if (!result.Matched &&
                scopeIds.Any())
            {
                // Note: scopes always refer only principal ids.
                linkFilter = EventHelper.BuildLinkFilter(
                    roleIds.Concat(addedLinkIds.Concat(removedLinkIds)));

                var filter = BuildLogFilter(
                    record,
                    tenantId,
                    scopeIds,
                    Filter.And(linkFilter, filters),
                    frame);

                result = await MatchAzureLogsAsync(
                    record,
                    modifiedProps,
                    filter,
                    discoveryResult,
                    false,
                    PostFilter);
            }

            // Last attempt targets the principals themselves, with no modified properties, no post
            // filter and no exclusion checks. Example: one added and no removed principal gives
            // only the undeleted filter.
            if (!result.Matched &&
                (addedLinkIds.Any() ||
                removedLinkIds.Any()))
            {
                // Retry with generic filter only by added and removed scopes.
                var allLinkIds = addedLinkIds.Concat(removedLinkIds);
                var linkFilters = new List<string>();
                if (addedLinkIds.Any())
                    linkFilters.Add(this.UndeletedFilter);

                if (removedLinkIds.Any())
                    linkFilters.Add(this.DeletedFilter);

                result = await BuildFilterAndMatchAsync(
                    record,
                    allLinkIds,
                    new[] { Filter.Or(linkFilters) },
                    frame,
                    Array.Empty<string>(),
                    discoveryResult,
                    false,
                    null,
                    false);
            }

            return result;
        }

        /// <summary>
        /// Runs the link match for forward links. For records truncated on creation, a failed
        /// search is retried against deletion events of the removed linked objects.
        /// </summary>
        private async Task<EventSearchResult> MatchAzureLinksAsync(
            GraphObject record,
            LinkPropInfo[] fwdLinks,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            var objectType = record.GetNestedType();
            var originalId = record.GetOriginalId();

            // Only forward links are passed; the back link array is always empty from this caller.
            var result = await MatchAzureLinksAsync(
                record,
                fwdLinks,
                Array.Empty<LinkPropInfo>(),
                objectType,
                originalId,
                discoveryResult,
                frame);

            // The fallback needs the truncatedOnCreation flag on the record kind and at least one
            // forward link.
            if (!result.Matched &&
                record.GetRecordKind().HasFlag(
                    historyRecordKind.truncatedOnCreation) &&
                fwdLinks.Any())
            {
                // Should be only one removed already synced link since aux links are synced at once on creation.
                var removedLinkIds = fwdLinks.
                    SelectMany(prop => RecordHelper.GetRemovedLinks(record, prop.Property)).
                    Select(link => link.GetOriginalId());

                // removedLinkIds is a deferred query, so Any, the filter and the Count in the log
                // message each enumerate the removed links again.
                if (removedLinkIds.Any())
                {
                    var filter = BuildLogFilter(
                        record,
                        record.GetManagedSystemId(),
                        removedLinkIds,
                        this.DeletedFilter,
                        frame);

                    result = await MatchAzureLogsAsync(
                        record,
                        record.GetModifiedProps(),
                        filter,
                        discoveryResult,
                        false,
                        PostFilter);

                    if (result.Matched)
                        logger.Debug(
                            $"AzAD audit: Matched aux links deletion. Id count: {removedLinkIds.Count()} Record: {record}");
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one filter from operation exclusions, link targets and the modified filter, then
        /// targets the record's own ids. Forward links take precedence; back links are used only
        /// when there are no forward links.
        /// </summary>
        private async Task<EventSearchResult> MatchAzureLinksAsync(
            GraphObject record,
            LinkPropInfo[] fwdLinks,
            LinkPropInfo[] backLinks,
            string objectType,
            string originalId,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            // Many events are generated on link props synchronization
            // by design. An example would be group members update operation.
            // Microsoft expectedly donot provide any mechanism to determine
            // direction of generated event w.r.t. objectChangeType.
            // We target both owner and link objects.
            // Moreover, in some cases, Microsoft does not provide enough information about changed entry.
            // An example could be removal of admin consent assignment granted to http identifier-based service principal
            // via app role assignment. Here we cannot find out deleted targetId or object name because audit log
            // contains information about only spAppId while the principal might not be available anymore.
            var propMatchRequired = true;
            // filters are joined with "and". linkFilters and excludedOperations are each joined
            // with "or" into one bracketed group.
            var filters = new List<string>();
            var excludedOperations = new List<string>();
            var linkFilters = new List<string>();

            // Forward links.
            if (fwdLinks.Any())
            {
                // contained is true only when every forward link is contained.
                var contained = fwdLinks.All(l => l.Contained);
                var addedLinks = fwdLinks.SelectMany(prop =>
                    RecordHelper.GetAddedLinks(record, prop.Property));
                var removedLinks = fwdLinks.SelectMany(prop =>
                    RecordHelper.GetRemovedLinks(record, prop.Property));

                // A target whose objectId differs from its original id counts as synced. If every
                // added and removed link also reports syncStatus synced, the search looks for
                // events that changed LastDirSyncTime and skips the link and property conditions.
                // A link with no status reads as undefined and blocks this path.
                if (!contained &&
                    IsSyncedTarget(record, originalId))
                {
                    if (addedLinks.All(l => l.Get<syncStatus>(
                        "syncStatus",
                        syncStatus.undefined) == syncStatus.synced) &&
                        removedLinks.All(l => l.Get<syncStatus>(
                            "syncStatus",
                            syncStatus.undefined) == syncStatus.synced))
                    {
                        propMatchRequired = false;
                        filters.Add("modifiedProperties/any(x:x eq 'LastDirSyncTime')");
                    }
                }

                if (propMatchRequired)
                {
                    // With only single-valued links, the filter uses only the added links and
                    // ignores removed ones.
                    if (fwdLinks.All(item => !item.MultiValued))
                    {
                        // Single valued. No ambiguity between Added/Removed.
                        linkFilters.Add(await BuildLinkFilterAsync(addedLinks));
                    }
                    else
                    {
                        // Exclude unexpected ops.
                        if (addedLinks.Any())
                        {
                            // Added links rule out Unassign events, and the link filter targets
                            // the added objects.
                            excludedOperations.Add("Unassign");
                            linkFilters.Add(await BuildLinkFilterAsync(addedLinks));
                        }

                        if (removedLinks.Any())
                        {
                            // Removed links rule out Assign events, and the link filter targets
                            // the removed objects.
                            excludedOperations.Add("Assign");
                            linkFilters.Add(await BuildLinkFilterAsync(removedLinks));
                        }
                    }
                }
            }
            else if (backLinks.Any())
            {
                // Note: always associate operation with a link owner.
                // Multi-owner audit logs are not currently supported.

                var addedLinks = backLinks.SelectMany(prop =>
                    RecordHelper.GetAddedLinks(record, prop.Property));
                // Back links follow the same rule: added links exclude Unassign and removed links
                // exclude Assign.
                if (addedLinks.Any())
                {
                    excludedOperations.Add("Unassign");
                    linkFilters.Add(await BuildLinkFilterAsync(addedLinks));
                }

                var removedLinks = backLinks.SelectMany(prop =>
                    RecordHelper.GetRemovedLinks(record, prop.Property));
                if (removedLinks.Any())
                {
                    excludedOperations.Add("Assign");
                    linkFilters.Add(await BuildLinkFilterAsync(removedLinks));
                }
            }

            // Example: only added links give "(operation ne 'Unassign')".
            if (excludedOperations.Any())
                filters.Add(
                    $"({string.Join(
                        " or ",
                        excludedOperations.Select(op => $"operation ne '{op}'"))})");

            // Example: added A and removed B give "((linkedTargetId eq 'A') or (linkedTargetId eq
            // 'B'))", using BuildLinkFilterAsync output for each side.
            if (linkFilters.Any())
                filters.Add($"({string.Join(" or ", linkFilters)})");

            // The modified filter is always added, so link changes are searched only among
            // modification events whatever the record's change type.
            filters.Add(this.ModifiedFilter);

            var ids = await GetTargetIdsAsync(
                objectType,
                originalId);

            var filter = BuildLogFilter(
                record,
                record.GetManagedSystemId(),
                ids,
                string.Join(" and ", filters),
                frame);

            // A property match is required except on the synced path, where no link condition
            // narrows the events.
            return await MatchAzureLogsAsync(
                 record,
                 record.GetModifiedProps(),
                 filter,
                 discoveryResult,
                 propMatchRequired,
                 PostFilter);
        }

        // Azure AD graph does not include ContainerHostId/TargetId in items.
        private async Task<EventSearchResult> MatchContainedAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            string parentId,
            TimeFrame frame)
        {
            // Operations and linked ids stay empty for change types not listed below, so the
            // search then targets the parent alone.
            var operations = new List<string>();
            IEnumerable<string> ids = null;

            // Created and undeleted records look for Assign events and deleted records for
            // Unassign events, with the record's own target ids as linked targets.
            switch (record.GetChangeType())
            {
                case objectChangeType.created:
                case objectChangeType.undeleted:
                    operations.Add("Assign");
                    ids = await GetTargetIdsAsync(
                        record.GetNestedType(),
                        record.GetOriginalId());
                    break;
                case objectChangeType.deleted:
                    operations.Add("Unassign");
                    ids = await GetTargetIdsAsync(
                        record.GetNestedType(),
                        record.GetOriginalId());
                    break;
                case objectChangeType.modified:
                    // Only few types are contained in Azure.
                    // Updates provide only the new record version,
                    // thus not enough information for matching.
                    return EventSearchResult.Empty;
            }

            var filters = new List<string>();
            if (operations.Any())
                filters.Add(
                    $"({string.Join(
                        " or ",
                        operations.Select(op => $"operation eq '{op}'"))})");

            // Ids equal to the parent (by IsIdEqual) are dropped and duplicates removed before
            // each becomes a linkedTargetId condition.
            if (ids != null)
                filters.Add(
                    $"({string.Join(
                        " or ",
                        ids.Where(id =>
                            !id.IsIdEqual(parentId)).
                        Distinct().
                        Select(id => $"linkedTargetId eq '{id}'"))})");

            // Filter by contained user.
            var filter = BuildLogFilter(
                record,
                record.GetManagedSystemId(),
                new[] { parentId },
                string.Join(" and ", filters),
                frame);

            return await MatchAzureLogsAsync(
                record,
                record.GetModifiedProps(),
                filter,
                discoveryResult,
                false,
                PostFilter);
        }

        /// <summary>
        /// Domains are targeted by their object name. Some modifications switch the change filter,
        /// add the tenant guid as a target, or clear the targets.
        /// </summary>
        private async Task<EventSearchResult> MatchDomainsAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            // Entra ID does not provide for domains non-zero ContainerHostId or TargetId.
            // However, it does support PropertyChanges/NewValues.id always != null.

            var ids = new[] { record.GetTargetObjectName() };
            var operation = record.GetChangeType();
            var filter = GetChangeTypeFilter(record, operation);
            var propMatchRequired = true;

            if (operation == objectChangeType.modified)
            {
                var modifiedProps = record.GetModifiedProps();
                // A verification record change counts as creation or restore when an added value
                // is set, and as deletion otherwise.
                if (modifiedProps.Contains("verificationDnsRecords"))
                {
                    if (record.IsValueSet(
                        HistoryRecordProps.MakeAdded("verificationDnsRecords")))
                    {
                        filter = Filter.Or(
                            this.CreatedFilter,
                            this.UndeletedFilter);
                    }
                    else
                    {
                        filter = this.DeletedFilter;
                    }

                    propMatchRequired = false;
                }
                else if (modifiedProps.Contains("serviceConfigurationRecords"))
                {
                    // Service configuration changes also require a 'services' entry in the event's
                    // modifiedProperties.
                    filter = Filter.And(
                        filter,
                        "modifiedProperties/any(x:x eq 'services')");
                    propMatchRequired = false;
                }
                else if (modifiedProps.Contains("authenticationType") ||
                    modifiedProps.Contains("federationConfiguration") ||
                    modifiedProps.Contains("va_federationConfiguration"))
                {
                    // Authentication and federation changes add the managed system guid as a
                    // second target id when it is known.
                    var id = record.GetManagedSystemGuid();
                    if (id != null)
                    {
                        ids = ids.Append(id.ToString()).ToArray();
                        propMatchRequired = false;
                    }
                }
                else if (modifiedProps.Contains("isDefault") &&
                    !record.Get<bool>(
                        HistoryRecordProps.MakeAdded("isDefault"),
                        true))
                {
                    // Default domain always there.
                    ids = Array.Empty<string>();
                    // Reached when isDefault was turned off, since a missing added value reads as
                    // true and skips this branch. Targets are cleared, and only events that
                    // modified isDefault are searched.
                    filter = Filter.And(
                        filter,
                        "modifiedProperties/any(x:x eq 'isDefault')");
                    propMatchRequired = false;
                }
            }

            var dirObjFilter = BuildLogFilter(
                record,
                record.GetManagedSystemId(),
                ids,
                filter,
                frame);

            return await MatchAzureLogsAsync(
                record,
                record.GetModifiedProps(),
                dirObjFilter,
                discoveryResult,
                false,
                PostFilter,
                propMatchRequired);
        }

        /// <summary>
        /// Matches a change to a principal's objectLocations against administrative unit events
        /// that list the principal as a linked target.
        /// </summary>
        private async Task<EventSearchResult> MatchAdminUnitLogsAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            // Administrative units includes both direct and back links in logs.
            // Enormous processing and intensive resource usage otherwise.
            // However, allow state correlation, since the user is already registered.
            var members = new List<string>();
            // Soft links from objectLocations to administrative units. Units on both the added and
            // the removed side become target ids.
            var links = RecordHelper.GetSoftLinks(
                "microsoft.graph.administrativeUnit",
                record,
                new[] { "objectLocations" });

            if (links.Added.Any())
                members.AddRange(
                    links.Added.Select(a => a.GetId()));

            if (links.Removed.Any())
                members.AddRange(
                    links.Removed.Select(a => a.GetId()));

            // Events must be modifications of an administrative unit linked to this record's
            // original id.
            var filters = new[]
            {
                ModifiedFilter,
                "targetType eq 'microsoft.graph.administrativeUnit'",
                EventHelper.BuildLinkFilter(
                    new[] { record.GetOriginalId() }),
            };

            var filter = BuildLogFilter(
                record,
                record.GetManagedSystemId(),
                members,
                string.Join(
                    " and ",
                    filters),
                frame);

            // The event must match the "members" property, and no post filter is applied.
            return await MatchAzureLogsAsync(
                record,
                new[] { "members" },
                filter,
                discoveryResult,
                true,
                null,
                true);
        }

        /// <summary>
        /// Matches app role assignment changes either on the groups that hold them or on the record
        /// itself.
        /// </summary>
        private async Task<EventSearchResult> MatchAppRolesLogsAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            // When group assignments changed. However, we cannot
            // differentiate in generated app role assignments by va_resourceDisplayName.
            // Example: Service principal 'Microsoft Forms' assignment granted to group 'FormsForAcademic'
            // on FormsForAcademic 'Allow only organizational accounts' option select.
            var addedUsers = RecordHelper.GetAddedLinks<appRoleAssignmentDetails>(
                record,
                "va_appRoleAssignments");
            var removedUsers = RecordHelper.GetRemovedLinks<appRoleAssignmentDetails>(
                record,
                "va_appRoleAssignments");
            var parentType = record.GetNestedType();
            var targetId = record.GetOriginalId();

            // For objects other than groups, when every assignment with a principal points to a
            // group, the change is searched on those groups. If no assignment has a principal, All
            // is true on the empty sequence and the group search runs with no ids.
            if (!parentType.Is("microsoft.graph.group"))
            {
                var links = addedUsers.Concat(
                    removedUsers).
                    Where(a => a.principal != null);
                if (links.All(IsGroupLink))
                {
                    var ids = links.
                        Select(a => a.principal.id).
                        Distinct().
                        ToList();

                    // Operation does not matter for user->group event.
                    var groupFilters = new[]
                    {
                        ModifiedFilter,
                        "targetType eq 'microsoft.graph.group'",
                    };

                    // The first group search matches va_appRoleAssignments. The retry adds a link
                    // to this record and matches "members" instead; neither checks exclusions.
                    var result = await this.BuildFilterAndMatchAsync(
                        record,
                        ids,
                        groupFilters,
                        frame,
                        new[] { "va_appRoleAssignments" },
                        discoveryResult,
                        true,
                        null,
                        false);

                    if (!result.Matched)
                    {
                        groupFilters = groupFilters.
                            Append(EventHelper.BuildLinkFilter(new[] { targetId })).
                            ToArray();

                        result = await this.BuildFilterAndMatchAsync(
                            record,
                            ids,
                            groupFilters,
                            frame,
                            new[] { "members" },
                            discoveryResult,
                            true,
                            null,
                            false);
                    }

                    return result;
                }
            }

            // Retry for new group members. Note: targetId in audit log
            // will be different for previously existed app role assignments.
            var filters = new[]
            {
                ModifiedFilter,
                $"targetType eq '{parentType}'",
            };

            // Fallback: target the record itself with its own type and match
            // va_appRoleAssignments, with exclusions checked by default.
            return await this.BuildFilterAndMatchAsync(
                record,
                new[] { targetId },
                filters,
                frame,
                new[] { "va_appRoleAssignments" },
                discoveryResult,
                true,
                null);
        }

        /// <summary>
        /// Builds the log filter from target ids and AND-ed extra conditions, then runs
        /// MatchAzureLogsAsync with the caller's flags.
        /// </summary>
        private Task<EventSearchResult> BuildFilterAndMatchAsync(
            GraphObject record,
            IEnumerable<string> ids,
            IEnumerable<string> extraFilters,
            TimeFrame frame,
            IEnumerable<string> modifiedProps,
            DiscoveryResult discoveryResult,
            bool propMatchRequired,
            Func<IEnumerable<GraphObject>, DiscoveryResult, IEnumerable<GraphObject>> postFilter = null,
            bool checkExclusions = true)
        {
            var filter = BuildLogFilter(
                record,
                record.GetManagedSystemId(),
                ids,
                Filter.And(extraFilters),
                frame);

            return MatchAzureLogsAsync(
                record,
                modifiedProps,
                filter,
                discoveryResult,
                propMatchRequired,
                postFilter,
                checkExclusions);
        }

        /// <summary>
        /// Searches logs and picks the primary event. Exclusions and the post filter trim the
        /// candidates, property or source rules narrow them, and ordering ranks what is left.
        /// </summary>
        private async Task<EventSearchResult> MatchAzureLogsAsync(
            GraphObject record,
            IEnumerable<string> modifiedProps,
            string filter,
            DiscoveryResult discoveryResult,
            bool propMatchRequired,
            Func<IEnumerable<GraphObject>, DiscoveryResult, IEnumerable<GraphObject>> postFilter = null,
            bool checkExclusions = true)
        {
            // The recordType condition is always added, after the caller's filter; an empty filter
            // leaves only that condition.
            filter = string.IsNullOrEmpty(filter) ?
                $"recordType eq {1000}" : $"{filter} and ({$"recordType eq {1000}"})";

            var result = await this.SearchLogsAsync(filter);

            if (!result.SelectedEvents.Any())
                return result;

            // Select events based on change times and record details
            var createdTime =
                record.Get<DateTime>("createdDateTime");
            // auditDateTime, when set, pulls the lookup time halfway toward it. Example:
            // createdDateTime 10:00:00 and auditDateTime 10:00:20 give 10:00:10. Without
            // auditDateTime the created time is used as is.
            var adjustedCreatedTime =
                record.Get<DateTime>("auditDateTime");

            var lookupTime = createdTime;
            if (adjustedCreatedTime != default)
                lookupTime = new DateTime(
                    (adjustedCreatedTime.Ticks + createdTime.Ticks) / 2);

            var events = result.SelectedEvents;
            // Each excluded event adds another Where over the previous query, so the exclusions
            // take effect when events is later enumerated.
            if (checkExclusions)
            {
                foreach (var item in result.SelectedEvents)
                {
                    if (await discoveryResult.IsExcludedEventAsync(
                        item,
                        this.Name))
                    {
                        this.logger.Debug(
                            $"AzAD audit: skipping excluded event {
                                item.ToDerivedType<auditLogEvent>()}");

                        events = events.Where(a => a != item);
                    }
                }
            }

            if (postFilter != null)
                events = postFilter(events, discoveryResult);

            // When exclusions and the post filter remove every event, the raw search result is
            // returned unchanged.
            if (!events.Any())
                return result;

            var operation = record.GetChangeType();
            if (operation == objectChangeType.modified)
            {
                logger.Info(
                    $"AzAD audit: Several log matches. Total: {events.Count()}");

                // For modifications, the helper scores events against the modified properties and
                // returns a count and an event set. A zero count ends the match only when a
                // property match is required; otherwise the returned set replaces the events.
                var matches = EventHelper.SelectMaxPropMatches(
                    events,
                    modifiedProps);

                if (propMatchRequired)
                {
                    if (matches.maxCount == 0)
                    {
                        this.logger.Debug(
                            $"AzAD audit: No props match for record {record}");
                        return EventSearchResult.Empty;
                    }
                }

                events = matches.Item2;
            }
            else if (events.Count() > 1)
            {
                // For other change types, several events that all share one sourceName are reduced
                // to the latest by activityDateTime. Events from different sources are all kept
                // for ranking.
                if (events.Select(
                    item => item.Get<string>("sourceName")).Distinct().Count() == 1)
                {
                    // Same service. Probably, inner event resolution is impossible.
                    var last = events.OrderByDescending(item =>
                        item.Get<DateTime>("activityDateTime")).FirstOrDefault();
                    logger.Info(
                        $"AzAD audit: Several log matches for change '{operation}'. Total: {events.Count()} Record: {record} Last event: {last?.ToDerivedType<auditLogEvent>()}");

                    events = events.Where(a => a == last);
                }
            }

            // Order by proximity to creation/deletion time
            events = events.
                OrderBy(
                    item => !string.IsNullOrEmpty(EventHelper.GetPrincipalName(item))).
                ThenBy(
                    item => item.Get<string>("sourceName") != "Core Directory").
                ThenBy(item => Math.Abs(
                    (item.Get<DateTime>("activityDateTime") - lookupTime).
                    Ticks));

            // Ranking puts events without a principal name first, since false sorts before true.
            // Core Directory events come next, then events closest to the lookup time; the first
            // one becomes the primary candidate.
            var firstCandidate = events.FirstOrDefault();
            // Postponement is decided on the top candidate before anything is written to the
            // result.
            if (await this.CheckIfShouldPosponedAsync(
                record,
                modifiedProps,
                firstCandidate,
                discoveryResult))
            {
                return EventSearchResult.Empty;
            }

            // Events can be empty here only when the property selection returned an empty set
            // without a required match.
            if (!events.Any())
            {
                this.logger.Debug(
                    $"AzAD audit: Skipped matched events due to timings for record {record}");
                return EventSearchResult.Empty;
            }

            if (events.Count() > 1)
                logger.Debug(
                    $"AzAD audit: Several log matches. Total: {events.Count()}");

            result.PrimaryEvent = firstCandidate;
            result.SelectedEvents = events.ToArray();
            // The result filter lists the chosen events by id, joined with or.
            result.Filter = string.Join(
                " or ",
                events.Select(a => $"id eq '{a.GetId()}'"));

            // The debug checks avoid building the detailed messages when debug logging is off.
            if (logger.IsDebugEnabled)
            {
                logger.Debug(
                    $"AzAD audit: log match. Total: {events.Count()} Initiator:{result.PrimaryEvent.Get("initiatorName")} Times: {lookupTime} {result.PrimaryEvent.Get("activityDateTime")}");
                this.logger.Debug(
                    $"AzAD audit:  Record: {record.ToDerivedType<historyRecord>()} ");
                this.logger.Debug(
                    $"AzAD audit:  Log: {result.PrimaryEvent.ToDerivedType<auditLogEvent>()} ");
            }

            return result;
        }

        private async Task<bool> CheckIfShouldPosponedAsync(
            GraphObject record,
            IEnumerable<string> modifiedProps,
            GraphObject selectedEvent,
            DiscoveryResult discoveryResult)
        {
            // Postpones only the first attempt, when the top event has an actor and
            // va_authenticationMethods is among the modified properties. Later attempts match
            // normally.
            var principalName = EventHelper.GetPrincipalName(selectedEvent);
            if (!principalName.IsEmpty() &&
                (await this.GetMatchAttemptsAsync(record, discoveryResult)) == 0
                && modifiedProps?.Any(
                    p => p.Is("va_authenticationMethods")) == true)
            {
                // First match attempt. Users often make authentication methods
                // registration in another tab/session while requesting role activation.
                this.logger.Warn(
                    $"Event correlation is postponed. Actor: {principalName} Record: {record}");
                return true;
            }

            return false;
        }

        private bool IsSyncedTarget(GraphObject record, string originalId)
        {
            // A non-empty objectId that differs from the original id marks a synced target for the
            // link match.
            var objectId = record.Get<string>("objectId");
            return !string.IsNullOrEmpty(objectId) &&
                !objectId.IsIdEqual(originalId);
        }

        /// <summary>
        /// Collects target ids for each link's type and original id. At most 10 distinct ids are
        /// kept, and no ids gives "linkedTargetId eq null".
        /// </summary>
        private async Task<string> BuildLinkFilterAsync(IEnumerable<GraphObject> links)
        {
            var ids = new List<string>();
            foreach (var link in links)
            {
                ids.AddRange(await GetTargetIdsAsync(
                    link.GetObjectType(),
                    link.GetOriginalId()));
            }

            if (!ids.Any())
                return "linkedTargetId eq null";

            return $"({string.Join(
                " or ",
                ids.Distinct().
                    Take(10).
                    Select(id => $"linkedTargetId eq '{id}'"))})";
        }

        private bool IsLocationUpdate(GraphObject record, string[] modifiedProps)
        {
            // Requires exactly one modified property, objectLocations, on a user, group, device or
            // service principal.
            if (modifiedProps?.Length != 1 ||
                !modifiedProps.First().Is("objectLocations"))
                return false;

            return record.IsValueEqual(
                "nestedType",
                new[]
                {
                    "microsoft.graph.user",
                    "microsoft.graph.group",
                    "microsoft.graph.device",
                    "microsoft.graph.servicePrincipal",
                });
        }

        private bool IsRoleAssignmentUpdate(string[] modifiedProps)
        {
            if (modifiedProps == null)
                return false;

            // An empty array also passes, because All is true on it.
            return modifiedProps.All(a => a.Is("va_appRoleAssignments"));
        }

        private bool IsAuthSettingsUpdate(string[] modifiedProps)
        {
            // Requires a non-empty list in which every property is one of authCapsProps.
            return modifiedProps != null &&
                modifiedProps.Any() &&
                modifiedProps.All(a => a.IsAnyOf(authCapsProps));
        }

        private async Task<EventSearchResult> MatchUserAthSettingsAsync(
            GraphObject record,
            DiscoveryResult discoveryResult,
            TimeFrame frame)
        {
            var modifiedProps = record.GetModifiedProps();

            // Removing an MFA capability or registration is searched as a tenant-wide "Set Company
            // Information" event. The event targets the discovered system id, is searched over the
            // widened frame, and must match strongAuthenticationDetails.
            if (modifiedProps?.HasAnyOf(new[] { "va_isMfaRegistered", "va_isMfaCapable" }) == true &&
                (record.HasRemoveValue("va_isMfaRegistered") ||
                record.HasRemoveValue("va_isMfaCapable")))
            {
                // Tenant-wide MFA settings change.
                var tenantFilter = Filter.And(
                    ModifiedFilter,
                    "targetType eq 'microsoft.graph.msGraphTenant'",
                    "activityDisplayName eq 'Set Company Information'");

                var filter = BuildLogFilter(
                    record,
                    record.GetManagedSystemId(),
                    new[] { discoveryResult.SystemId },
                    tenantFilter,
                    frame.WithMaxExternalLow());

                var result = await MatchAzureLogsAsync(
                    record,
                    new[] { "strongAuthenticationDetails" },
                    filter,
                    discoveryResult,
                    true,
                    null,
                    false);

                if (result.Matched)
                    return result;
            }

            // Removing an SSPR flag is searched as a modification of the password reset service
            // principal, with no target ids and no property match.
            if (modifiedProps?.HasAnyOf(new[] { "va_isSsprEnabled", "va_isSsprCapable" }) == true &&
                (record.HasRemoveValue("va_isSsprEnabled") ||
                record.HasRemoveValue("va_isSsprCapable")))
            {
                // Password reset service changes.
                var ssprFilter = Filter.And(
                    ModifiedFilter,
                    "targetType eq 'microsoft.graph.servicePrincipal'",
                    "targetName eq 'Microsoft password reset service'");

                var filter = BuildLogFilter(
                    record,
                    record.GetManagedSystemId(),
                    null,
                    ssprFilter,
                    frame.WithMaxExternalLow());

                var result = await MatchAzureLogsAsync(
                    record,
                    Array.Empty<string>(),
                    filter,
                    discoveryResult,
                    false,
                    null,
                    false);

                if (result.Matched)
                    return result;
            }

            // When neither search matches, the frame is already at its maximum and more than one
            // attempt was made, the change is allocated as a system change instead of staying
            // unmatched.
            if (IsMaxFrameReached(frame) &&
                await GetMatchAttemptsAsync(record, discoveryResult) > 1)
            {
                return AllocateSystemChange(discoveryResult, record);
            }

            return EventSearchResult.Empty;
        }

        /// <summary>
        /// Maps a record to the ids its log events use as targets. The rules differ by type, and an
        /// empty list is returned for role definitions or when stored state is missing.
        /// </summary>
        private async Task<List<string>> GetTargetIdsAsync(
            string objectType,
            string originalId)
        {
            var ids = new List<string>();

            if (objectType == "microsoft.graph.unifiedRoleDefinition")
                return ids;

            if (objectType == "microsoft.graph.appRoleAssignment")
            {
                // Mimic GetContainedLinkParent in Provider.Azure.
                var appRoleAssignment = await lastStateReader.TryReadByOriginalIdAsync(
                    "microsoft.graph.appRoleAssignment",
                    originalId,
                    new string[]
                    {
                        "principalId",
                        "resourceId",
                    });

                if (appRoleAssignment != null)
                {
                    // Guid.Empty is the default for missing values, so an absent id is skipped.
                    var principalId = appRoleAssignment.Get<Guid>(
                        "principalId", Guid.Empty);

                    if (principalId != Guid.Empty)
                        ids.Add(principalId.ToString());

                    var resourceId = appRoleAssignment.Get<Guid>(
                        "resourceId", Guid.Empty);

                    if (resourceId != Guid.Empty)
                        ids.Add(resourceId.ToString());
                }

                return ids;
            }

            if (objectType == "microsoft.graph.scopedRoleMembership")
            {
                // Scoped role memberships yield the administrative unit id, the role id and the
                // member's id from roleMemberInfo, each when present.
                var scopedRoleMembership = await lastStateReader.TryReadByOriginalIdAsync(
                    "microsoft.graph.scopedRoleMembership",
                    originalId,
                    new string[]
                    {
                        "administrativeUnitId",
                        "roleMemberInfo",
                        "roleId",
                    });

                if (scopedRoleMembership != null)
                {
                    var adminUnitId = scopedRoleMembership.Get<string>(
                        "administrativeUnitId");

                    if (!string.IsNullOrEmpty(adminUnitId))
                        ids.Add(adminUnitId);

                    adminUnitId = scopedRoleMembership.Get<string>("roleId");
                    if (!string.IsNullOrEmpty(adminUnitId))
                        ids.Add(adminUnitId);

                    adminUnitId = (scopedRoleMembership.Get(
                        "roleMemberInfo") as GraphObject)?.GetId();
                    if (!string.IsNullOrEmpty(adminUnitId))
                        ids.Add(adminUnitId);
                }

                return ids;
            }

            // Every other type is targeted by its original id.
            ids.Add(originalId);
            if (objectType == "microsoft.graph.directoryRole")
            {
                // Append templateId because custom role assignment logs do not contain role id.
                // ModifiedProperties exist for unallocated role templates.
                var state = await lastStateReader.TryReadByOriginalIdAsync(
                    "microsoft.graph.directoryRole",
                    originalId,
                    new string[]
                    {
                        "roleTemplateId",
                    });

                // A missing state or template id leaves only the original id.
                var roleId = state?.Get<string>("roleTemplateId");
                if (!string.IsNullOrEmpty(roleId))
                    ids.Add(roleId);
            }

            return ids;
        }

        /// <summary>
        /// Returns the union of selected properties from supplementary backup template configs for
        /// a type. The result is computed once per type and then served from the cache.
        /// </summary>
        private async Task<ISet<string>> GetSupplementaryBackupPropsAsync(
            string objectType)
        {
            if (this.supplementaryProps.TryGetValue(objectType, out var props))
                return props;

            var config = await this.defaultBackupJobs.GetBackupTemplateConfigsAsync(
                this.schema.GetEntityType(objectType));
            // Configs without a selection are skipped. An empty or null config list caches an
            // empty immutable set, so the lookup is not repeated.
            if (config != null && config.Any())
            {
                props = config.
                    Where(
                        a => a.Supplementary &&
                        a.Selection != null).
                    SelectMany(a => a.Selection).
                    ToHashSet();
            }
            else
            {
                props = ImmutableHashSet<string>.Empty;
            }

            // Overlapping first calls may each compute the set. TryAdd keeps only the first stored
            // one, but each caller returns its own equal copy.
            _ = this.supplementaryProps.TryAdd(objectType, props);
            return props;
        }

        private bool IsSupportedType(string objectType)
        {
            // A type is supported when it belongs to the directoryObject hierarchy or has an Azure
            // category.
            if (this.dirObjTypes.Contains(this.schema.GetEntityType(objectType)))
                return true;

            var category = GetAzureCategory(objectType);
            return category != null;
        }

        /// <summary>
        /// A non-null category only marks the type as supported. Named location types match by
        /// schema derivation, and all others by exact name.
        /// </summary>
        private string GetAzureCategory(string objectType)
        {
            if (objectType == "microsoft.graph.user")
                return "UserManagement";
            if (objectType == "microsoft.graph.group")
                return "GroupManagement";
            if (objectType == "microsoft.graph.directoryRole" ||
                objectType == "microsoft.graph.unifiedRoleDefinition")
                return "RoleManagement";
            if (objectType == "microsoft.graph.conditionalAccessPolicy" ||
                this.schema.IsDerivedOrSameType(
                    "microsoft.graph.namedLocation",
                    objectType))
                return "Policy";
            if (objectType == "microsoft.graph.device")
                return "Device";
            if (objectType == "microsoft.graph.orgContact")
                return "Contact";
            if (objectType == "microsoft.graph.administrativeUnit")
                return "AdministrativeUnit";
            if (objectType == "microsoft.graph.domain")
                return "DirectoryManagement";

            return null;
        }

        private bool IsNamedLocation(string objectType)
        {
            return this.schema.IsDerivedOrSameType(
                "microsoft.graph.namedLocation",
                objectType);
        }

        /// <summary>
        /// App role assignments and scoped role memberships live under their parent object, so
        /// the parent is the key before the record's own in its original path; other types and
        /// records without a path have none.
        /// </summary>
        private string GetContainedLinkParent(GraphObject record)
        {
            var objectType = record.GetNestedType();
            var path = record.GetOriginalPath();
            if (string.IsNullOrEmpty(path) ||
                (objectType != "microsoft.graph.appRoleAssignment" &&
                 objectType != "microsoft.graph.scopedRoleMembership"))
                return null;

            // The last key of the parent path is the parent's id. A path without a parent gives
            // null.
            return Provider.Contracts.Extensions.PathExtension.GetParentPath(this.queryFactory.CreatePath(path))?.LastKey;
        }

        private bool IsAzureContainedTarget(GraphObject record)
        {
            // GetContainedLinkParent returns null for every other type, so a non-null parent
            // already implies one of the two types checked below.
            var parentId = GetContainedLinkParent(record);
            if (parentId == null)
                return false;

            var objectType = record.GetNestedType();
            return objectType == "microsoft.graph.appRoleAssignment" ||
                objectType == "microsoft.graph.scopedRoleMembership";
        }

        private static IEnumerable<GraphObject> PostFilter(
            IEnumerable<GraphObject> events,
            DiscoveryResult discoveryResult)
        {
            // Search operations keep all events. Other operations drop account enable and disable
            // and token timestamp events, events from the Invited Users source, and events from
            // the MS-PIM principal.
            if (discoveryResult.Operation == DiscoveryOperation.Search)
                return events;

            // Exclude some unwanted actions during Azure AD sync.
            var excludedOps = new HashSet<string>()
            {
                "Disable account",
                "Enable account",
                "Update StsRefreshTokenValidFrom Timestamp",
            };

            events = events.Where(a =>
                !excludedOps.Contains(a.Get<string>("activityDisplayName")));

            events = events.Where(a =>
                a.Get<string>("sourceName") != "Invited Users");

            // Exclude following PIM manipulated events. Matching results in absence
            // of log record exactly 20 minutes after deactivation.
            // Example: user app role assignment expired.
            events = EventHelper.RemovePrincipalEvents(events, "MS-PIM");
            return events;
        }

        private static bool IsGroupLink(appRoleAssignmentDetails assignment)
        {
            // An assignment counts as a group link only when its principal is present and the
            // linkType is a group.
            var principalType = assignment.principal?.linkType;
            return principalType != null && principalType.Is("microsoft.graph.group");
        }
    }
}

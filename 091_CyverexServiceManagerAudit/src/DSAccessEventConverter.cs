/*
 * Turns Windows directory-service access events (ID 4662) into unified audit log events.
 * GetCollectionFilter builds an event-log query that drops unwanted task categories and read-only
 * access masks at the source. ConvertEventsAsync parses the raw events and repeats the access-mask
 * filter in memory. It then resolves object GUIDs to names and managed systems in one batched
 * lookup, and maps each access mask to an activity name, a change type and a list of modified
 * properties. Lookups check the shared cache first, query the directory graph only for GUIDs that
 * are not cached, and store the answers for later batches.
 */
using Cyverex.ServiceManager.Audit.Contracts.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Audit.Converters.WindowsEventLog;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using MoreLinq;
using MoreLinq.Extensions;
using Polly;

namespace Cyverex.ServiceManager.Audit {
    /// <summary>
    /// Converter for one event kind. It exposes its event IDs and source filter so the caller can
    /// collect only matching records before passing them to ConvertEventsAsync.
    /// </summary>
    public class DSAccessEventConverter : IWindowsLogConverter {
        private readonly ILog logger;
        private readonly IQueryFactory queryFactory;
        private readonly IAdSchemaLookup schemaLookup;
        private readonly IRequestService requestService;
        private readonly ICacheService cacheService;

        public DSAccessEventConverter(ILog logger, IQueryFactory queryFactory, IAdSchemaLookup schemaLookup, IRequestService requestService, ICacheService cacheService) {
            this.logger = logger;
            this.queryFactory = queryFactory;
            this.schemaLookup = schemaLookup;
            this.requestService = requestService;
            this.cacheService = cacheService;
        }

        /// <summary>
        /// Masks made only of these bits describe reads, listing or control access, not changes.
        /// The table is used twice: as literal inequalities in the collection filter, and OR-ed
        /// into one mask in ConvertEventsAsync. Both places read this array, so adding a value
        /// affects both.
        /// </summary>
        private static readonly uint[] excludedRights = new uint[] {
            0x00000000,
            0x00000100, // ADS_RIGHT_DS_CONTROL_ACCESS
            0x00000010, // ADS_RIGHT_DS_READ_PROP 
            0x00020000, // ADS_RIGHT_READ_CONTROL
            0x00000080, // ADS_RIGHT_DS_LIST_OBJECT
            0x00000004, // ADS_RIGHT_ACTRL_DS_LIST
            0x01020000, // ADS_RIGHT_ACCESS_SYSTEM_SECURITY | ADS_RIGHT_READ_CONTROL
        };

        private static long[] supportedEventIds = new long[] { 4662 };
        private static long[] excludedTaskCategoryIds = new long[] { 12804 };
        /// <summary>
        /// Prefix of the per-object cache key. Get and SetAbsolute in LookupAsync must build the
        /// key in exactly the same format, or cached entries are never found.
        /// </summary>
        private const string cacheKey = "WinObj";

        public IEnumerable<long> GetEventIds() {
            return supportedEventIds;
        }

        /// <summary>
        /// Returns null when none of the requested IDs is supported, so the caller can skip this
        /// converter entirely.
        /// </summary>
        public string GetCollectionFilter(IEnumerable<long> eventIds) {
            var allowedEventIds = supportedEventIds.Intersect(eventIds).Distinct();

            if (!allowedEventIds.Any()) return null;

            var excludedTaskCategories = string.Join(" and ", excludedTaskCategoryIds.Select(a => $"Task != {a}"));
            // The uint values are interpolated in decimal. For example, 0x00000100 becomes
            // "Data[@Name = 'AccessMask'] != 256".
            var maskFilter = string.Join(" and ", excludedRights.Select(a => $"Data[@Name = 'AccessMask'] != {a}"));

            // For ID 4662 this yields "(System[EventID=4662 and Task != 12804] and EventData[...
            // != 0 and ... != 256 ...])". Several IDs would be joined with " or ".
            return string.Join(" or ", allowedEventIds.Select(a => $"(System[EventID={a} and {excludedTaskCategories}] and EventData[{maskFilter}])"));
        }

        public async Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(IEnumerable<Event> events, GraphObject machine) {
            // Events that CreateEventInstance cannot map come back as null and are dropped here.
            DirectoryServiceAccessEvent[] nativeEvents = events.Select(a => (DirectoryServiceAccessEvent)a.CreateEventInstance(typeof(DirectoryServiceAccessEvent))).Where(a => a != null).ToArray();
            string forestId = null;
            // The forest is taken from the machine's object path. When that path is empty,
            // forestId stays null and is passed to the graph lookup as is.
            var rootPath = machine.GetObjectPath();

            if (!string.IsNullOrEmpty(rootPath)) {
                var rootPathObj = queryFactory.CreatePath(rootPath);
                forestId = rootPathObj?.GetForestId();
            }

            var excludedMask = AdsRights.ADS_RIGHT_UNKNOWN;
            // All is used only for its side effect: the lambda always returns true, so every table
            // entry is OR-ed into excludedMask.
            excludedRights.All(i => {
                excludedMask |= (AdsRights)i;
                return true;
            });

            // An event is kept only if its mask has a bit outside excludedMask. For example, 0x110
            // (read property plus control access) adds no new bit and is dropped, while 0x20
            // survives, unless ADS_RIGHT_UNKNOWN itself carries that bit.
            nativeEvents = nativeEvents.Where(e => (e.AccessMask | excludedMask) != excludedMask).ToArray();
            // One batched lookup for all target GUIDs, so each distinct object is resolved once
            // per call rather than once per event.
            var lookupItems = await LookupAsync(forestId, nativeEvents.Select(item => item.ObjectId));
            var result = new List<auditLogEvent>();

            foreach (var nativeEvent in nativeEvents) {
                // A failure in one event is logged and that event is skipped; the rest of the
                // batch still converts.
                try {
                    var logEvent = new auditLogEvent();
                    // An unresolved ID leaves logTarget null. The fallbacks below then use the
                    // machine's managed system and the raw GUID as the name.
                    lookupItems.TryGetValue(nativeEvent.ObjectId, out var logTarget);

                    logEvent.activityDateTime = nativeEvent.GeneratedDateTime;
                    logEvent.category = nativeEvent.Category;
                    // Events from the same logon session share this correlationId.
                    logEvent.correlationId = nativeEvent.LogonId.ToString();
                    logEvent.managedSystemId = logTarget?.SystemId ?? machine.GetManagedSystemId();
                    logEvent.sourceId = machine.GetInvocationId();
                    logEvent.sourceName = nativeEvent.MachineName;
                    logEvent.originalId = nativeEvent.EventRecordId.ToString();
                    logEvent.targetId = nativeEvent.ObjectId.ToString();
                    logEvent.targetType = schemaLookup.GetClassName(nativeEvent.ObjectType);
                    logEvent.targetName = logTarget?.Name ?? logEvent.targetId;
                    logEvent.result = null;
                    logEvent.operation = nativeEvent.AccessMask.ToString();
                    logEvent.initiatorId = nativeEvent.InitiatorSid;
                    logEvent.initiatorName = nativeEvent.InitiatorName;
                    logEvent.initiatorType = "microsoft.ad.user";
                    logEvent.activityDisplayName = ConstructActivityName(nativeEvent.AccessMask, logEvent.targetType);
                    logEvent.recordType = 2000;
                    logEvent.changeType = GetChangeType(nativeEvent.AccessMask);
                    logEvent.modifiedProperties = GetModifiedProperties(nativeEvent);

                    // For a create-child right, AdditionalInfo2 is parsed as the new child's GUID.
                    // If it is missing or not a GUID, the event stays about the parent object.
                    if (nativeEvent.AccessMask.HasFlag(AdsRights.ADS_RIGHT_DS_CREATE_CHILD) && nativeEvent.AdditionalInfo2 != null && Guid.TryParse(nativeEvent.AdditionalInfo2, out var childId)) {
                        // Single-ID lookup goes through the same cache as the batch, so a child
                        // already seen costs no graph request.
                        var childItem = await LookupAsync(forestId, childId);
                        var clonedEvent = new auditLogEvent(logEvent);
                        clonedEvent.targetId = childId.ToString();
                        clonedEvent.targetName = childItem?.Name ?? clonedEvent.targetId;
                        clonedEvent.managedSystemId = childItem?.SystemId ?? logEvent.managedSystemId;

                        if (nativeEvent.Properties != null && nativeEvent.Properties.Any()) {
                            // The target type is the first property GUID that resolves to a class
                            // name. If Properties is non-empty but none resolves, targetType
                            // becomes null. If Properties is empty, the parent's class name is
                            // kept.
                            clonedEvent.targetType = nativeEvent.Properties.Select(item => schemaLookup.GetClassName(item)).Where(item => item != null).FirstOrDefault();
                        }

                        clonedEvent.activityDisplayName = ConstructActivityName(nativeEvent.AccessMask, clonedEvent.targetType);
                        clonedEvent.changeType = GetChangeType(nativeEvent.AccessMask);

                        // The clone replaces the parent event, so only the child-targeted record
                        // is added to the result.
                        logEvent = clonedEvent;
                    }

                    result.Add(logEvent);
                } catch (Exception e) {
                    logger.Error($"Failed to convert event {nativeEvent.EventId} : {nativeEvent.EventRecordId}", e);
                }
            }

            return result;
        }

        private string[] GetModifiedProperties(DirectoryServiceAccessEvent nativeEvent) {
            // A case-insensitive set, so nTSecurityDescriptor, added by up to three rights,
            // appears once. For example, WRITE_DAC plus WRITE_OWNER yields
            // securityDescriptorOwner, nTSecurityDescriptor and
            // securityDescriptorAccessPermissions.
            var props = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (nativeEvent.AccessMask.HasFlag(AdsRights.ADS_RIGHT_WRITE_OWNER)) {
                props.Add("securityDescriptorOwner");
                props.Add("nTSecurityDescriptor");
            }

            if (nativeEvent.AccessMask.HasFlag(AdsRights.ADS_RIGHT_WRITE_DAC)) {
                props.Add("securityDescriptorAccessPermissions");
                props.Add("nTSecurityDescriptor");
            }

            if (nativeEvent.AccessMask.HasFlag(AdsRights.ADS_RIGHT_SYSTEM_SECURITY)) {
                props.Add("securityDescriptorAuditEntries");
                props.Add("nTSecurityDescriptor");
            }

            if (nativeEvent?.Properties?.Any() == true) {
                var propCount = nativeEvent.Properties.Length;
                // When several property GUIDs are listed, the entry equal to ObjectType is
                // skipped; a lone entry is kept even if it equals ObjectType. GUIDs with no schema
                // property name are dropped.
                var propsResult = nativeEvent.Properties
                    .Where(item => propCount == 1 || item != nativeEvent.ObjectType)
                    .Select(item => schemaLookup.GetPropertyName(item))
                    .Where(item => item != null);
                props.UnionWith(propsResult);
            }

            return props.ToArray();
        }

        /// <summary>
        /// Checks run in order, so create wins over delete. A mask with both CREATE_CHILD and
        /// DELETE yields created, and anything else yields modified.
        /// </summary>
        private static objectChangeType GetChangeType(AdsRights accessMask) {
            if (accessMask.HasFlag(AdsRights.ADS_RIGHT_DS_CREATE_CHILD)) return objectChangeType.created;
            if (accessMask.HasFlag(AdsRights.ADS_RIGHT_DELETE) || accessMask.HasFlag(AdsRights.ADS_RIGHT_DS_DELETE_CHILD) || accessMask.HasFlag(AdsRights.ADS_RIGHT_DS_DELETE_TREE)) return objectChangeType.deleted;
            return objectChangeType.modified;
        }

        /// <summary>
        /// First match wins, in the order create, delete, write property, DACL, owner, SACL. A mask
        /// matching none falls back to the enum's own string form.
        /// </summary>
        private static string ConstructActivityName(AdsRights accessMask, string objectType) {
            if (accessMask.HasFlag(AdsRights.ADS_RIGHT_DS_CREATE_CHILD)) return "Add " + objectType;
            // Either delete right on its own is enough to name the activity a delete.
            if (accessMask.HasFlag(AdsRights.ADS_RIGHT_DELETE) || accessMask.HasFlag(AdsRights.ADS_RIGHT_DS_DELETE_CHILD)) return "Delete " + objectType;
            if (accessMask.HasFlag(AdsRights.ADS_RIGHT_DS_WRITE_PROP)) return "Update " + objectType;
            if (accessMask.HasFlag(AdsRights.ADS_RIGHT_WRITE_DAC)) return "Update " + objectType + " security";
            if (accessMask.HasFlag(AdsRights.ADS_RIGHT_WRITE_OWNER)) return "Update " + objectType + " owner";
            if (accessMask.HasFlag(AdsRights.ADS_RIGHT_SYSTEM_SECURITY)) return "Update " + objectType + " audit entries";
            return accessMask.ToString();
        }

        /// <summary>
        /// Convenience wrapper over the batch lookup. Returns null when the ID is neither cached
        /// nor found in the graph.
        /// </summary>
        private async Task<AdLookupItem> LookupAsync(string forestId, Guid id) {
            (await LookupAsync(forestId, new[] { id })).TryGetValue(id, out var item);
            return item;
        }
        private async Task<Dictionary<Guid, AdLookupItem>> LookupAsync(string forestId, IEnumerable<Guid> ids) {

            // Distinct prevents duplicate-key errors in ToDictionary. Every requested ID gets an
            // entry, holding null until it is resolved.
            var result = ids.Distinct().ToDictionary(id => id, id => cacheService.Get<AdLookupItem>($"{cacheKey}_{id})"));
            var missing = result.Where(item => item.Value == null).Select(item => item.Key).ToArray();

            if (missing.Any()) {
                var path = GraphPath.Build("msAd", "cyverex.graph.getByIds");
                // showDeleted is requested so that objects which no longer exist, such as deletion
                // targets, can still be named.
                var parameters = new Dictionary<string, object> { { "ids", missing.Select(a => a.ToString()).ToArray() }, { "properties", new[] { "displayName", "objectName", "name", "id", "managedSystemId", "objectPath", "objectGuid" } }, { "showDeleted", true }, { "forestId", forestId }, };
                IEnumerable<GraphObject> items = Enumerable.Empty<GraphObject>();

                try {
                    var resultItems = await requestService.ExecuteActionAsync(path, parameters, ExecutionFlow.GroupExecution);
                    items = resultItems as IEnumerable<GraphObject>;
                } catch (Exception e) {
                    // A failed request is logged only at debug level. The missing IDs then stay
                    // null and callers fall back to raw GUIDs.
                    logger.Debug("AD lookup by IDs failed: " + e.Message);
                }
                foreach (var item in items) {
                    // Results are keyed by their objectGuid, not by the order of the requested
                    // IDs.
                    var id = item.Get<Guid>("objectGuid");

                    var adItem = new AdLookupItem {
                        Name = item.GetObjectName() ?? item.GetName() ?? item.GetId(),
                        SystemId = item.GetManagedSystemId(),
                    };

                    // Stores whatever SetAbsolute returns, so later calls find this entry in the
                    // cache without a graph request.
                    result[id] = cacheService.SetAbsolute($"{cacheKey}_{id})", adItem);
                }

                // The count check runs only when debug logging is on. It lists every ID whose
                // entry is still null.
                if (logger.IsDebugEnabled && items.Count() != missing.Count()) {
                    var whereClause = string.Join(", ", result.Where(item => item.Value == null).Select(item => item.Key));
                    logger.Debug("AD logs: unable to resolve ids " + whereClause);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Minimal cached result of a GUID lookup: a display name (object name, else name, else id) and
    /// the managed system that owns the object.
    /// </summary>
    class AdLookupItem {
        public string Name { get; set; }
        public string SystemId { get; set; }
    }
}

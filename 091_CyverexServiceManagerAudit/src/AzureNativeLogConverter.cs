/*
 * Turns raw directory audit records, held as GraphObject property bags, into auditLogEvent
 * records. ProcessCorrelatedEvents rebuilds records that arrive split into parts; the parts share
 * a CorrelationId and carry sequence markers in AdditionalDetails. The rebuilt record holds merged
 * TargetUpdatedProperties and SequenceAdditionalDetails, and ConvertEventAsync later reads the
 * TargetUpdatedProperties. ConvertEventAsync drops records that are already saved, unsupported,
 * without targets or failed. It resolves the initiator and the targets, calling
 * IAuditIdentityLookup when ids or names are missing, picks one main target and emits one event
 * for each linked target. The serializer is used both to join sequence parts and to render
 * property values as text.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Audit
{
    public class AzureNativeLogConverter : IAzureNativeLogConverter
    {
        private readonly ILog logger;
        /// <summary>
        /// Used to parse the joined bodies of split events and to turn non-string property values
        /// into text.
        /// </summary>
        private readonly IGraphSerializer serializer;
        /// <summary>
        /// Resolves initiators and targets whose id, name or type is missing from the raw record.
        /// </summary>
        private readonly IAuditIdentityLookup identityLookup;

        public AzureNativeLogConverter(ILog logger,
            IAuditIdentityLookup identityLookup,
            IGraphSerializer serializer)
        {
            this.logger = logger;
            this.identityLookup = identityLookup;
            this.serializer = serializer;
        }

        /// <summary>
        /// Returns an empty sequence for filtered, unsupported, target-less or failed records.
        /// Otherwise it returns a list whose first item is mainEvent, followed by one clone for
        /// each linked target after the first. Example: targets [U, G, R] with U chosen as main
        /// leaves linked [G, R]. mainEvent then carries G, and a clone carries R, so two events
        /// come back.
        /// </summary>
        public async Task<IEnumerable<auditLogEvent>> ConvertEventAsync(GraphObject nativeEvent,
            GraphObject tenant,
            IEventFilter eventFilter)
        {
            var tenantId = tenant.GetId();
            // Only the fields that IsExcluded needs are filled before the filter check, so
            // excluded records cost no lookups. The tenant id serves as both managedSystemId and
            // sourceId.
            var mainEvent = new auditLogEvent
            {
                managedSystemId = tenantId,
                sourceId = tenantId,
                originalId = nativeEvent.GetId(),
                recordType = 1000
            };

            // The comparison with true makes a null filter count as not excluded.
            if (eventFilter?.IsExcluded(mainEvent.sourceId, mainEvent.recordType, mainEvent.originalId) == true)
            {
                if (this.logger.IsDebugEnabled)
                {
                    this.logger.Debug("AzAD event is already saved " + mainEvent.originalId);
                }
                return Enumerable.Empty<auditLogEvent>();
            }

            // OperationType decides the change type; none covers both unknown and deliberately
            // ignored operations.
            mainEvent.changeType = DetecteChangeType(nativeEvent);
            if (mainEvent.changeType == objectChangeType.none)
            {
                // Skip un-supported event
                return Enumerable.Empty<auditLogEvent>();
            }

            var category = nativeEvent.Get<string>("Category");
            var activityName = nativeEvent.Get<string>("ActivityDisplayName");

            // Target resolution can call the identity lookup, so it runs before the Result check.
            var targets = await GetTargetsAsync(nativeEvent, tenant, category, activityName);

            // A record whose targets were all ignored or left without an id yields nothing.
            if (targets == null || targets.Any() == false)
            {
                return Enumerable.Empty<auditLogEvent>();
            }

            var result = nativeEvent.Get<string>("Result");

            // Failed operations never produce events. The warning is logged whatever the log
            // level.
            if (result.Is("failure"))
            {
                this.logger.Warn($"AzAd audit: Skipping failed log event. Target: {mainEvent.targetName} Time: {mainEvent.activityDateTime} Change type: {mainEvent.changeType}");

                return Enumerable.Empty<auditLogEvent>();
            }

            var events = new List<auditLogEvent>();

            mainEvent.sourceName = nativeEvent.Get<string>("LoggedByService");

            // A missing ActivityDateTime falls back to DateTimeOffset.MinValue, which becomes
            // DateTime.MinValue in UTC.
            mainEvent.activityDateTime = nativeEvent.Get("ActivityDateTime", DateTimeOffset.MinValue).UtcDateTime;
            mainEvent.activityDisplayName = activityName;
            mainEvent.category = category;
            mainEvent.correlationId = nativeEvent.Get<string>("CorrelationId");
            mainEvent.operation = nativeEvent.Get<string>("OperationType");
            mainEvent.result = result;
            mainEvent.recordType = 1000;
            // Starts from the raw AdditionalDetails pairs. SetInitiatorAsync may return a new,
            // longer array, so its return value replaces this one.
            var additionalDetails = nativeEvent.GetAdditionalDetails();

            additionalDetails = await SetInitiatorAsync(tenantId, nativeEvent, mainEvent, additionalDetails);

            // targets holds at least one item here, so GetMainTarget returns a target and the
            // fields below can be read safely.
            var mainTarget = GetMainTarget(targets, mainEvent);

            // The comparison is by reference: every target except the chosen main one counts as
            // linked.
            var linkedTargets = targets.Where(a => a != mainTarget).ToArray();

            mainEvent.targetType = mainTarget.Type;
            mainEvent.targetId = mainTarget.Id;
            // The user principal name is preferred over the display name.
            mainEvent.targetName = mainTarget.UserPrincipalName ?? mainTarget.DisplayName;

            // Scans each linked target whose modified properties point at the main target's id. It
            // takes that target's group display name, or else its role display name, as the main
            // target's name. The loop does not stop early, so the last matching target wins.
            // Example: main id X, and a linked role target has a property with new value X plus a
            // role display name property "Reader". The target name becomes "Reader".
            if (mainEvent.targetName == null)
            {
                // Fallback for role assignment operation
                foreach (var item in linkedTargets)
                {
                    if (item.ModifiedProperties != null)
                    {
                        if (item.ModifiedProperties.Any(p => p.NewValueString == mainTarget.Id))
                        {
                            var groupOrRoleName = item.ModifiedProperties
                                .FirstOrDefault(p => p.DisplayName.Is(AzureAuditConstants.GroupDisplayName))?.NewValueString;

                            groupOrRoleName = groupOrRoleName ?? item.ModifiedProperties
                                .FirstOrDefault(p => p.DisplayName.Is(AzureAuditConstants.RoleDisplayName))?.NewValueString;

                            if (string.IsNullOrEmpty(groupOrRoleName) == false)
                            {
                                mainEvent.targetName = groupOrRoleName;
                            }
                        }
                    }
                }

                if (mainEvent.targetName == null)
                {
                    // Last resort: the id is used as the name so targetName is never null.
                    mainEvent.targetName = mainEvent.targetId;
                }
            }

            // linkedTargets is always an array, so this branch runs exactly when there are no
            // linked targets. A new-manager property on the main target can still supply a link.
            if (linkedTargets?.Any() != true)
            {
                var linkedId = GetCustomLinkTargetId(mainTarget.ModifiedProperties);
                if (string.IsNullOrEmpty(linkedId) == false)
                {
                    mainEvent.linkedTargetId = linkedId;
                }
            }

            // The list holds a reference, so changes made to mainEvent in the loop below still
            // show in the returned list.
            events.Add(mainEvent);

            // allProps joins the property names implied by the activity with the property names
            // found on the main target.
            var allProps = CombineProps(GetActivityModifiedProps(mainEvent), mainTarget);

            foreach (var item in linkedTargets)
            {
                // This is a reference comparison against the array's first element. The first
                // linked target updates mainEvent itself, and every later one gets a clone. Clones
                // copy mainEvent after the first target's changes, then overwrite the link, the
                // properties and the details.
                if (item == linkedTargets.First())
                {
                    // Update main for the first item
                    mainEvent.linkedTargetId = item.Id;
                    mainEvent.modifiedProperties = CombineProps(allProps, item);
                    mainEvent.additionalDetails = PropertiesToPairs(additionalDetails, item.ModifiedProperties);
                }
                else
                {
                    var clone = mainEvent.Clone<auditLogEvent>();
                    clone.linkedTargetId = item.Id;
                    clone.modifiedProperties = CombineProps(allProps, item);
                    clone.additionalDetails = PropertiesToPairs(additionalDetails, item.ModifiedProperties);

                    events.Add(clone);
                }
            }

            // When there were no linked targets, the details and properties come from the main
            // target alone.
            if (mainEvent.additionalDetails == null)
            {
                mainEvent.additionalDetails = PropertiesToPairs(additionalDetails, mainTarget.ModifiedProperties);
            }

            if (mainEvent.modifiedProperties == null)
            {
                mainEvent.modifiedProperties = allProps;
            }

            return events;
        }

        /// <summary>
        /// Process Correlated Events from a list: detect similar props and combine them
        /// </summary>
        /// <param name="events"></param>
        /// <param name="tenant"></param>
        /// <returns></returns>
        public IEnumerable<GraphObject> ProcessCorrelatedEvents(IEnumerable<GraphObject> events, GraphObject tenant)
        {
            // Events are grouped by CorrelationId, with a missing id read as empty. Groups with an
            // empty id or a single member pass through unchanged. Larger groups go to the private
            // overload, and their result is added only when it is non-empty.
            var all = new List<GraphObject>();
            // GroupBy keeps groups in the order their first member appears.
            var grouped = events.GroupBy(a => a.Get<string>("CorrelationId", string.Empty));

            foreach (var correlatedGroup in grouped)
            {
                if (correlatedGroup.Key.IsEmpty() || correlatedGroup.Count() < 2)
                {
                    all.AddRange(correlatedGroup);
                    continue;
                }

                var processedEvents = ProcessCorrelatedEvents(correlatedGroup);

                if (processedEvents != null && processedEvents.Any())
                {
                    // Aggregate only successfully processed events to not discard unprocessed ones
                    all.AddRange(processedEvents);
                }
            }

            return all;
        }

        /// <summary>
        /// Process Correlated Events from a list: detect similar props and combine them
        /// </summary>
        /// <param name="correlatedGroup"></param>
        private IEnumerable<GraphObject> ProcessCorrelatedEvents(IEnumerable<GraphObject> correlatedGroup)
        {
            // Maps each event in the group to its sequence marker, or to null when it is not part
            // of a sequence.
            var items = correlatedGroup.ToDictionary(a => a, a => GetSequenceItem(a));

            // None of the items is part of a sequence
            if (items.All(a => a.Value == null))
            {
                // The group is returned as is, unchanged.
                return correlatedGroup;
            }

            var all = new List<GraphObject>();

            // Events without a marker fall under the empty key and are kept as they are. Every
            // other key is one split event.
            foreach (var sequence in items.GroupBy(a => a.Value?.Id ?? string.Empty))
            {
                var unprocessed = sequence.Select(a => a.Key);

                if (sequence.Key.IsEmpty())
                {
                    all.AddRange(unprocessed);

                    continue;
                }

                // The part with the lowest Index survives as the rebuilt event; all other parts of
                // the sequence are dropped.
                var first = sequence.OrderBy(a => a.Value.Index).FirstOrDefault();

                var sequenceItems = sequence.Select(a => a.Value);

                // The surviving GraphObject is changed in place. Its AdditionalDetails, which held
                // the sequence markers, are removed even when the sequence is incomplete.
                var resultItem = first.Key;

                // Remove sequence info
                resultItem.Remove("AdditionalDetails");

                // Sequence is complete
                if (first.Value.Count == sequenceItems.Count())
                {
                    // A sequence is complete when the count declared on the first part equals the
                    // number of parts present. Example: c=3 with parts seq 0, 1 and 2 gives their
                    // bodies joined in index order. If only two parts arrived, the event is kept
                    // without the merge.
                    try
                    {
                        // Join source body
                        var raw = string.Concat(sequenceItems.OrderBy(a => a.Index).Select(a => a.Body));

                        // The joined text is parsed into a single object whose keys are merged
                        // onto the surviving event below.
                        var deserialized = this.serializer.TryDeserialize<GraphObject>(raw);

                        var deserializedDetails = deserialized.Get("AdditionalDetails");

                        if (deserializedDetails != null)
                        {
                            // AdditionalDetails may itself arrive as serialized text, in which
                            // case it is parsed a second time.
                            if (deserializedDetails is string deserializedString)
                            {
                                deserializedDetails = this.serializer.TryDeserialize<GraphObject>(deserializedString);
                            }

                            // This is stored under a different key from the removed
                            // AdditionalDetails, so the markers do not return.
                            resultItem.Set("SequenceAdditionalDetails", deserializedDetails, false);
                        }

                        // Process and merge TargetUpdatedProperties
                        var deserializedTargetUpdatedProperties = deserialized.Get("TargetUpdatedProperties");

                        if (deserializedTargetUpdatedProperties != null)
                        {
                            if (deserializedTargetUpdatedProperties is string deserializedTargetUpdatedPropertiesString)
                            {
                                // TargetUpdatedProperties given as text are parsed into an array.
                                // A parse error here lands in the catch below, which keeps any
                                // details already set.
                                deserializedTargetUpdatedProperties = this.serializer.Deserialize<GraphObject[]>(deserializedTargetUpdatedPropertiesString);
                            }

                            resultItem.Set("TargetUpdatedProperties", deserializedTargetUpdatedProperties, false);
                        }

                        // Keys other than the two merged ones are only logged, not copied.
                        var unmatched = deserialized.Properties
                            .Where(a => a.Key.Is("TargetUpdatedProperties") == false && a.Key.Is("AdditionalDetails") == false);

                        foreach (var item in unmatched)
                        {
                            // Important to know the property to merge appropriately
                            this.logger.Warn($"Unexpected AAD event sequence property: {item.Key} {item.Value}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // On any error the surviving event is still added, already without its
                        // AdditionalDetails.
                        this.logger.Warn("Failed to deserialize AAD events sequence: " + ex.Message);
                    }
                }

                // Exactly one event is added for each sequence id.
                all.Add(resultItem);
            }

            return all;
        }

        /// <summary>
        /// Reads the name/value pairs id, b, seq and c from AdditionalDetails. It returns null when
        /// there is no id, or when seq or c is missing or not an integer. Example: id=abc, seq=1,
        /// c=3 gives Index 1 and Count 3, with Body taken from b. Body is not required, and
        /// string.Concat later treats a null body as empty.
        /// </summary>
        private EventSequenceItem GetSequenceItem(GraphObject nativeEvent)
        {
            string GetValue(keyValuePair[] details, string key)
            {
                if (details == null)
                {
                    return null;
                }

                // Names must match exactly, and the first matching pair is used.
                var item = details
                    .FirstOrDefault(o => o.name == key);

                return item?.value;
            }

            var additionalDetails = nativeEvent.GetAdditionalDetails();

            var id = GetValue(additionalDetails, "id");

            if (id.IsEmpty())
            {
                return null;
            }

            var body = GetValue(additionalDetails, "b");

            if (id.IsEmpty())
            {
                return null;
            }

            var seq = GetValue(additionalDetails, "seq");
            var cnt = GetValue(additionalDetails, "c");

            if (seq.IsEmpty() || cnt.IsEmpty() || !int.TryParse(seq, out var index) || !int.TryParse(cnt, out var count))
            {
                return null;
            }

            return new EventSequenceItem
            {
                Body = body,
                Count = count,
                Id = id,
                Index = index
            };
        }

        /// <summary>
        /// Set Initiator for event by using original event data or/and graph lookup if prerequisites are met
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="nativeEvent"></param>
        /// <param name="mainEvent"></param>
        /// <param name="additionalDetails"></param>
        /// <returns></returns>
        private async Task<keyValuePair[]> SetInitiatorAsync(string tenantId, GraphObject nativeEvent, auditLogEvent mainEvent, keyValuePair[] additionalDetails)
        {
            // A user initiator takes precedence. The app branch runs only when no User object is
            // present.
            var initiatedBy = nativeEvent.Get<GraphObject>("InitiatedBy");
            var user = initiatedBy?.Get<GraphObject>("User");
            var app = initiatedBy?.Get<GraphObject>("App");

            if (user != null)
            {
                var ip = user.Get<string>("IpAddress");

                if (ip.IsEmpty() == false)
                {
                    // The caller's IP address is kept as an extra detail pair.
                    additionalDetails = AddParameter(additionalDetails, "IpAddress", ip);
                }

                string adProvId = user.GetId();
                var name = user.Get<string>("UserPrincipalName");

                mainEvent.initiatorId = adProvId;
                mainEvent.initiatorName = name ?? user.Get<string>("DisplayName");
                mainEvent.initiatorType = "microsoft.graph.user";

                // The identity lookup runs only when the user principal name is missing. A
                // principal found this way changes the type to servicePrincipal and replaces the
                // id and name where it has them.
                if (name.IsEmpty())
                {
                    // Lookup required

                    var initiator = await this.identityLookup.GetPrincipalAsync(tenantId, adProvId);

                    if (initiator != null)
                    {
                        mainEvent.initiatorId = initiator.GetId() ?? adProvId;
                        mainEvent.initiatorName = initiator?.Get<string>("displayName") ?? mainEvent.initiatorName;
                        mainEvent.initiatorType = "microsoft.graph.servicePrincipal";
                    }
                }
            }
            else if (app != null)
            {
                string appId = app.Get<string>("AppId");
                string servicePrincipalId = app.Get<string>("ServicePrincipalId");

                // The initiator id is the service principal id.
                string initiatorId = app.Get<string>("ServicePrincipalId");
                string initiatorDisplayName = app.GetAny<string>(new[] { "DisplayName", "ServicePrincipalName" });

                // The lookup runs when either the id or the name is empty. Its results only fill
                // values that are null, because of the null-coalescing operator; empty strings
                // stay as they are.
                if (servicePrincipalId.IsEmpty() || initiatorDisplayName.IsEmpty())
                {
                    // Lookup required

                    var initiator = await this.identityLookup.GetPrincipalAsync(tenantId, servicePrincipalId, appId);

                    initiatorId = initiatorId ?? initiator?.GetId();
                    initiatorDisplayName = initiatorDisplayName ?? initiator?.Get<string>("displayName");
                }

                // If nothing resolved, appId is the fallback for the id. The name falls back to
                // the id and then to appId.
                mainEvent.initiatorId = initiatorId ?? appId;
                mainEvent.initiatorName = initiatorDisplayName ?? initiatorId ?? appId;
                mainEvent.initiatorType = "microsoft.graph.servicePrincipal";
            }

            // Returns the possibly extended pair array; the caller must use this value.
            return additionalDetails;
        }

        /// <summary>
        /// Determine main target in cases where we have additional links
        /// </summary>
        private TargetResource GetMainTarget(TargetResource[] targets, auditLogEvent logEvent)
        {
            // Rules are tried in this order: a single target; an administrative unit; the first
            // target referenced by another target's properties; for scoped-role activities, the
            // last Other-typed target; the last target referenced by any target; the last
            // directoryRole, group, application or service principal; otherwise the last target.
            // Example: [user U, group G] where G has a new value equal to U.Id picks U.
            if (targets.Length < 2)
            {
                // An empty array gives null, and a single target is returned as is.
                return targets.LastOrDefault();
            }

            // Administrative unit prop is dangling when admin unit is removed
            var adminUnit = targets.FirstOrDefault(a => a.Type == "microsoft.graph.administrativeUnit");
            if (adminUnit != null)
            {
                return adminUnit;
            }

            // Targets that have props that map to other targets
            var referenced = targets.Where(mt => targets.Any(lt => lt != mt && lt.ModifiedProperties?.Any(a => a.NewValueString == mt.Id) == true));

            // The first pass only counts references from a different target.
            if (referenced.Any())
            {
                return referenced.FirstOrDefault();
            }

            // IsTypeOf sets mainResource as a side effect, so each return below hands back the
            // target found by the check just before it.
            var mainResource = null as TargetResource;

            // The latest is linked
            if (logEvent.activityDisplayName == "Add scoped member to role"
                || logEvent.activityDisplayName == "Remove scoped member from role")
            {
                // Ex.: Reports Reader, not linked
                if (IsTypeOf(AzureAuditConstants.Other))
                {
                    return mainResource;
                }
            }

            // Find direct ref
            referenced = targets.Where(mt => targets.Any(lt => lt.ModifiedProperties?.Any(a => a.NewValueString == mt.Id) == true));

            // This pass also counts a target referencing itself and takes the last match, not the
            // first.
            if (referenced.Any())
            {
                return referenced.LastOrDefault();
            }

            // The order of these checks sets the precedence between types when several are
            // present.
            if (IsTypeOf("microsoft.graph.directoryRole"))
            {
                return mainResource;
            }

            if (IsTypeOf("microsoft.graph.group"))
            {
                return mainResource;
            }

            if (IsTypeOf("microsoft.graph.application"))
            {
                return mainResource;
            }

            if (IsTypeOf("microsoft.graph.servicePrincipal"))
            {
                return mainResource;
            }

            return targets.LastOrDefault();

            bool IsTypeOf(string type)
            {
                // Each call overwrites the captured mainResource with the last target of the given
                // type, or null.
                mainResource = targets.Where(a => a.Type == type).LastOrDefault();
                return mainResource != null;
            }
        }

        /// <summary>
        /// Extract targets for operation
        /// </summary>
        private async Task<TargetResource[]> GetTargetsAsync(GraphObject nativeEvent, GraphObject tenant, string? category, string? activity)
        {
            // Property updates at event level, for example from a rebuilt sequence, are merged
            // into every target's own modified properties.
            var targetUpdates = GetUpdatedProperties(nativeEvent);

            ModifiedProperty[] GetAllModifiedProps(GraphObject target)
            {
                var all = GetModifiedProperties(target) ?? Array.Empty<ModifiedProperty>();

                if (targetUpdates.Any() == false)
                {
                    return all;
                }

                // DistinctBy keeps the first item with a given name, so a target's own property
                // wins over an event-level update of the same name.
                var combined = all
                    .Concat(targetUpdates)
                    .DistinctBy(a => a.DisplayName)
                    .ToArray();

                return combined;
            }

            // Each target maps to its combined properties. The lookups below search these maps
            // instead of the raw record.
            var allProps = nativeEvent.GetAsGraphCollection("TargetResources")
                .ToDictionary(a => a, GetAllModifiedProps);

            // Searches the properties of all targets and returns the first one with the given
            // name.
            ModifiedProperty GetProp(string name)
            {
                return allProps
                    .SelectMany(a => a.Value)
                    .FirstOrDefault(a => a.DisplayName.Is(name));
            }

            string GetPropValue(string name)
            {
                var prop = GetProp(name);

                if (prop == null)
                {
                    return null;
                }

                // Takes the new value unless it is blank, else the old value, so a removal still
                // yields the former value.
                return string.IsNullOrWhiteSpace(prop.NewValueString) ? prop.OldValueString : prop.NewValueString;
            }

            var tenantId = tenant.GetId();
            var targets = new List<TargetResource>();

            foreach (var target in allProps.Keys)
            {
                var id = target.GetId();
                // Falls back to the user principal name when no display name is given.
                var displayName = target.Get<string>("DisplayName") ?? target.Get<string>("UserPrincipalName");
                var typeRaw = target.Get<string>("Type");
                var convertedType = typeRaw.AzureTypeToGraph(displayName, activity);

                // Ignored target or noise others
                if (IsIgnoredTarget(convertedType, id, tenantId))
                {
                    // Ignored targets are skipped before any lookup is made.
                    continue;
                }

                // Fills the id, name and type from sibling properties and identity lookups. The
                // result can still have an empty id, in which case the caller drops the target.
                async Task<(string Id, string Name, string Type)> ResolveTypeAndIdAsync(string convType, string principalId, string principalName)
                {
                    if (string.IsNullOrEmpty(principalId) || string.IsNullOrEmpty(principalName))
                    {
                        // Type addition when None is resolved from provider
                        if (convType == "microsoft.graph.directoryRole")
                        {
                            // The null-coalescing operator replaces only null values, so an empty
                            // id or name is left as it is.
                            principalId = principalId ?? GetPropValue(AzureAuditConstants.RoleObjectId);
                            principalName = principalName ?? GetPropValue(AzureAuditConstants.RoleDisplayName);
                        }
                    }

                    if (string.IsNullOrEmpty(principalId) && convType == "microsoft.graph.administrativeUnit")
                    {
                        var aadAdminUnitName = GetPropValue(AzureAuditConstants.AdminUnitId);
                        // Keeps the text after the last underscore. Example: "a_b_c" becomes "c".
                        principalId = aadAdminUnitName?.Split("_")?.LastOrDefault();
                    }

                    if (string.IsNullOrEmpty(principalId) && convType == "microsoft.graph.group")
                    {
                        if (principalId == null)
                        {
                            principalId = GetPropValue(AzureAuditConstants.GroupObjectId);
                        }
                    }

                    // Runs a lookup when the type is unknown (Other) or the name is missing, and
                    // an id is available.
                    if ((convType == AzureAuditConstants.Other || string.IsNullOrEmpty(principalName)) && string.IsNullOrEmpty(principalId) == false)
                    {
                        // = case-01 = Lookup id and Type is possible

                        GraphObject principal = null;

                        // A known type reads the object's last stored state. An unknown type tries
                        // an administrative unit and then a live tenant role, except for the
                        // Agreement category.
                        if (convType != AzureAuditConstants.Other && convType != null)
                        {
                            // case-01.01
                            principal = await identityLookup.ReadLastStateByIdAsync(convType, principalId, new[] { "objectName", "objectType" });
                        }
                        else
                        {
                            if (!category.Is("Agreement"))
                            {
                                // case-01.02 // Lookup administrative unit as object by id
                                principal = await identityLookup.ReadAdminUnitLastStateAsync(principalId, new[] { "objectName", "objectType" });

                                // case-01.03
                                if (principal == null)
                                {
                                    // check if present as role for the tenant
                                    principal = await identityLookup.ReadLiveRoleAsync(tenantId, principalId, new[] { "objectName", "objectType" });
                                }
                            }
                        }

                        if (principal != null)
                        {
                            // A found principal overrides the type, and fills the name only when
                            // it was empty.
                            convType = principal.GetObjectType();

                            if (string.IsNullOrEmpty(principalName))
                            {
                                principalName = principal?.GetObjectName();
                            }
                        }
                    }

                    // case-02 Reset from lookup, DIR management agreement
                    if (string.IsNullOrEmpty(principalId)
                        && convType.IsEmpty()
                        && category.Is("DirectoryManagement")
                        && !principalName.IsEmpty()
                        && activity?.Contains("domain") == true)
                    {
                        // Domains are identified by name, so the name also becomes the id.
                        principalId = principalName;
                        convType = "microsoft.graph.domain";
                    }

                    return (principalId, principalName, convType);
                }

                var p = await ResolveTypeAndIdAsync(convertedType, id, displayName);

                // Targets that still have no id after resolution are dropped.
                if (string.IsNullOrEmpty(p.Id) == false)
                {
                    TargetResource resource = new TargetResource()
                    {
                        Type = p.Type,
                        Id = p.Id,
                        DisplayName = p.Name,
                        UserPrincipalName = target.Get<string>("UserPrincipalName"),
                        ModifiedProperties = allProps[target]
                    };

                    targets.Add(resource);
                }
            }

            // Each federated credential that was added or removed becomes its own target.
            // Credentials found in both the old and the new list are skipped. Example: old [A, B]
            // and new [B, C] add A and C.
            var federatedCredentials = GetProp("federatedIdentityCredentials");
            if (federatedCredentials != null)
            {
                var old = ConvertToTargetResources(federatedCredentials?.OldValue as IEnumerable<GraphObject>);
                var @new = ConvertToTargetResources(federatedCredentials?.NewValue as IEnumerable<GraphObject>);

                foreach (var cred in old.Concat(@new))
                {
                    var oldExists = old.Any(a => a.Id == cred.Id);
                    var newExists = @new.Any(a => a.Id == cred.Id);

                    if (oldExists && newExists)
                    {
                        continue;
                    }

                    targets.Add(cred);
                }
            }

            return targets.ToArray();
        }

        /// <summary>
        /// Check for not operation relevant targets
        /// </summary>
        private static bool IsIgnoredTarget(string convertedType, string targetId, string tenantId)
        {
            // Request-type targets, unifiedRoleAssignment targets and the two fixed ids below are
            // always ignored. Other-typed targets are ignored when they are the tenant itself or
            // their id is not a GUID.
            if (convertedType == AzureAuditConstants.Request)
            {
                return true;
            }

            // Not managed
            if (convertedType == "microsoft.graph.unifiedRoleAssignment")
            {
                return true;
            }

            if (convertedType == AzureAuditConstants.Other)
            {
                // The tenant itself or a target without an object id
                if (targetId.IsIdEqual(tenantId)
                    || !Guid.TryParse(targetId, out var guid))
                {
                    return true;
                }
            }

            // Well-known unexpected
            if (targetId.IsIdEqual("00000000-0000-0000-0000-000000000001")
                || targetId.IsIdEqual("00000000-0000-0000-0000-000000000000"))
            {
                // These two fixed ids are ignored whatever the target type.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares OperationType exactly. Add, Restore and Delete map to created, undeleted and
        /// deleted. Update, Assign and Unassign, the listed role and policy operations, and
        /// ServiceApi map to modified. Every other value, including an empty one, maps to none, and
        /// ConvertEventAsync drops those records.
        /// </summary>
        private objectChangeType DetecteChangeType(GraphObject nativeEvent)
        {
            // All named except: "ServicePrincipal Key Credential Management on behalf of Application"
            var log = nativeEvent.Get<string>("OperationType");

            if (string.IsNullOrEmpty(log))
            {
                return objectChangeType.none;
            }

            if (log == "Update" || log == "Assign" || log == "Unassign")
            {
                return objectChangeType.modified;
            }

            if (log == "Add")
            {
                return objectChangeType.created;
            }

            if (log == "Restore")
            {
                return objectChangeType.undeleted;
            }

            if (log == "Delete")
            {
                return objectChangeType.deleted;
            }

            if (log == "ActivateAlert" || log == "ResolveAlert" || log == "CreateRoleRemovalRequest")
            {
                return objectChangeType.none;
            }

            if (log == "CreateRoleUpdateRequest"
                || log == "CreateRequestEligibleRoleRemoval"
                || log == "CreateRequestPermanentGrantedRole"
                || log == "CreateRequestPermanentEligibleRole"
                || log == "CreateRequestPermanentGrantedRoleRemoval"
                || log == "CreateRequestPermanentEligibleRoleRemoval"
                || log == "CreateRequestGrantedRole"
                || log == "CreateRequestGrantedRoleRemoval"
                || log == "CreateRequestEligibleRole"
                || log == "UpdatePolicy"

                || log == "AssignPermanentGrantedRole"
                || log == "AdminRemovePermanentGrantedRole"
                || log == "RoleElevatedOutsidePimAlert"
                || log == "AssignGrantedRole"
                || log == "AdminRemoveGrantedRole"
                || log == "RemovePermanentGrantedRole"
                || log == "AssignPermanentEligibleRole"
                || log == "AdminRemovePermanentEligibleRole"
                || log == "AssignEligibleRole"
                || log == "RemoveGrantedRole"
                || log == "RemoveEligibleRole"
                || log == "AdminRemoveEligibleRole"
                || log == "RemovePermanentEligibleRole")
            {
                return objectChangeType.modified;
            }

            if (log == "ServiceApi")
            {
                // ex.: CloudLicenseService
                return objectChangeType.modified;
            }

            if (log == "OffboardResource" || log == "OffboardTenant")
            {
                return objectChangeType.none;
            }

            return objectChangeType.none;
        }

        /// <summary>
        /// Maps Category to a target type name and returns null for other categories. Within
        /// RoleManagement, activities about role definitions map to unifiedRoleDefinition and all
        /// others to directoryRole.
        /// </summary>
        private string GetTargetTypeFromOperation(GraphObject nativeEvent)
        {
            var category = nativeEvent.Get<string>("Category");

            if (!string.IsNullOrEmpty(category))
            {
                if (category == "AdministrativeUnit")
                {
                    return "microsoft.graph.administrativeUnit";
                }

                if (category == "RoleManagement")
                {
                    var op = nativeEvent.Get<string>("OperationType");
                    var activityDisplayName = nativeEvent.Get<string>("ActivityDisplayName");

                    if (activityDisplayName?.Contains("role definition") == true
                        || activityDisplayName == "Add EligibleRoleAssignement to RoleDefinition"
                        || activityDisplayName == "Add role assignment to role definition"
                        || activityDisplayName == "Add role definition"
                        || activityDisplayName == "Delete role definition"
                        || activityDisplayName == "Remove EligibleRoleAssignement from RoleDefinition"
                        || activityDisplayName == "Remove role assignment from role definition"
                        || activityDisplayName == "Update role definition"
                    )
                    {
                        return "microsoft.graph.unifiedRoleDefinition";
                    }

                    return "microsoft.graph.directoryRole";
                }

                if (category == "UserManagement")
                {
                    return "microsoft.graph.user";
                }

                if (category == "GroupManagement")
                {
                    return "microsoft.graph.group";
                }
            }

            return null;
        }

        private ModifiedProperty[] GetUpdatedProperties(GraphObject nativeEvent)
        {
            // A null value stays null and a string is kept as is. A string sequence with exactly
            // one item becomes that item; anything else is serialized. Example: ["a"] gives "a",
            // while ["a","b"] is serialized whole.
            string? ConvertValue(object value)
            {
                if (value == null)
                {
                    return null;
                }

                if (value is string stringValue)
                {
                    return stringValue;
                }

                if (value is IEnumerable<string> enumerableStrings)
                {
                    if (enumerableStrings.Count() == 1)
                    {
                        return enumerableStrings.First();
                    }
                }

                return this.serializer.Serialize(value);
            }

            // Reads the event-level TargetUpdatedProperties, which ProcessCorrelatedEvents may
            // have merged from a split event.
            var targetUpdates = nativeEvent.GetAsGraphCollection("TargetUpdatedProperties");

            if (targetUpdates == null || targetUpdates.Any() == false)
            {
                return Array.Empty<ModifiedProperty>();
            }

            var all = new List<ModifiedProperty>();

            foreach (var item in targetUpdates)
            {
                // A missing Name becomes empty. Leading and trailing dots are trimmed so names
                // match those from target properties.
                var prop = new ModifiedProperty { DisplayName = item.Get("Name", string.Empty).Trim('.') };

                // Skipped so the same change is not counted twice.
                if (prop.DisplayName == AzureAuditConstants.IncludedUpdatedProperties)
                {
                    // Ignore this technical property as it duplicates other properties
                    continue;
                }

                prop.NewValue = item.Get("NewValue");
                prop.NewValueString = ConvertValue(prop.NewValue);
                prop.OldValue = item.Get("OldValue");
                prop.OldValueString = ConvertValue(prop.OldValue);

                all.Add(prop);
            }

            return all.ToArray();
        }

        /// <summary>
        /// Converts a target's ModifiedProperties. Each value arrives as text and keeps both a
        /// display string and its parsed object.
        /// </summary>
        private ModifiedProperty[] GetModifiedProperties(GraphObject target)
        {
            (string pValue, object pObj) GetProp(string name, GraphObject prop)
            {
                var val = prop.Get(name);

                if (val == null)
                {
                    return (string.Empty, null);
                }

                if (val is string str)
                {
                    var obj = serializer.TryDeserialize<object>(str);

                    // Brackets are trimmed first, then quotes. Example: ["abc"] gives abc. A list
                    // with several items keeps its inner quotes and commas.
                    return (str.Trim('[', ']').Trim('"'), obj);
                }

                // Fall-back
                return (string.Empty, null);
            }

            var targetUpdates = target.GetAsGraphCollection("ModifiedProperties");

            // A target without ModifiedProperties contributes no properties.
            if (targetUpdates == null)
            {
                return Array.Empty<ModifiedProperty>();
            }

            var all = new List<ModifiedProperty>();

            foreach (var prop in targetUpdates)
            {
                var item = new ModifiedProperty { DisplayName = prop.Get("DisplayName", string.Empty).Trim('.') };

                if (item.DisplayName == AzureAuditConstants.IncludedUpdatedProperties)
                {
                    // Ignore this technical property as it duplicates other properties
                    continue;
                }

                (item.OldValueString, item.OldValue) = GetProp("OldValue", prop);
                (item.NewValueString, item.NewValue) = GetProp("NewValue", prop);

                all.Add(item);
            }

            return all.ToArray();
        }

        /// <summary>
        /// Get array of props available on target
        /// </summary>
        private static IEnumerable<string> GetResourcePropNames(TargetResource resource)
        {
            // Collects a target's property names in a set. For user and domain targets, some audit
            // names are swapped for other names, so they line up with names produced elsewhere,
            // such as "manager" from GetActivityModifiedProps.
            if (resource.ModifiedProperties?.Any() != true)
            {
                return Enumerable.Empty<string>();
            }

            var all = resource.ModifiedProperties
                .Select(item => item.DisplayName)
                .ToHashSet();

            // Type mapping fix
            if (resource.Type.Is("microsoft.graph.user"))
            {
                if (all.Remove(AzureAuditConstants.NewManager))
                {
                    all.Add("manager");
                }
            }
            else if (resource.Type.Is("microsoft.graph.domain"))
            {
                if (all.Remove(AzureAuditConstants.IssuerUri))
                {
                    all.Add("federationConfiguration");
                    all.Add("va_federationConfiguration");
                }

                if (all.Remove(AzureAuditConstants.LiveType))
                {
                    all.Add("authenticationType");
                }

                if (all.Remove(AzureAuditConstants.Capabilities))
                {
                    all.Add("services");
                }

                if (all.Remove(AzureAuditConstants.Default))
                {
                    all.Add("isDefault");
                }
            }

            return all;
        }

        /// <summary>
        /// A null props array returns existingPairs unchanged, which may itself be null. Pairs are
        /// deduplicated on name joined with value. The loop changes the pair objects in place,
        /// including ones taken from existingPairs, so a value longer than 256 characters becomes
        /// "large value" in every event that shares it.
        /// </summary>
        private static keyValuePair[] PropertiesToPairs(keyValuePair[] existingPairs, ModifiedProperty[]? props)
        {
            if (props == null)
            {
                return existingPairs;
            }

            existingPairs = existingPairs ?? Array.Empty<keyValuePair>();

            // Only each property's new value is kept, and properties without a name are dropped.
            var textData = props
                .Select(a => new keyValuePair { name = a.DisplayName, value = a.NewValueString })
                .Where(a => !string.IsNullOrEmpty(a.name));

            var pairs = existingPairs
                .Concat(textData)
                .DistinctBy(a => a.name + a.value)
                .ToArray();

            foreach (var pair in pairs)
            {
                if (pair.value != null && pair.value.Length > 256)
                {
                    pair.value = "large value";
                }
            }

            return pairs;
        }

        /// <summary>
        /// An empty name leaves the array unchanged. A null value is stored as an empty string. A
        /// pair whose name and value already exist is not added twice.
        /// </summary>
        private static keyValuePair[] AddParameter(keyValuePair[] existingPairs, string name, string value)
        {
            if (name.IsEmpty())
            {
                return existingPairs;
            }

            existingPairs = existingPairs ?? Array.Empty<keyValuePair>();

            var kp = new keyValuePair()
            {
                name = name,
                value = value ?? string.Empty
            };

            var pairs = existingPairs
                .Append(kp)
                .DistinctBy(a => a.name + a.value)
                .ToArray();

            return pairs;
        }

        /// <summary>
        /// Returns the union of both name lists, keeping the order of first appearance.
        /// </summary>
        private static string[] CombineProps(IEnumerable<string> props, TargetResource resource)
        {
            var all = props
                .Concat(GetResourcePropNames(resource))
                .Distinct()
                .ToArray();

            return all;
        }

        /// <summary>
        /// Items without an id or a name are skipped. Each credential becomes a target with no
        /// modified properties.
        /// </summary>
        private static IEnumerable<TargetResource> ConvertToTargetResources(IEnumerable<GraphObject> items)
        {
            if (items == null || items.Any() == false)
            {
                return Enumerable.Empty<TargetResource>();
            }

            var resources = new List<TargetResource>();

            foreach (var item in items)
            {
                var id = item.GetId();
                var name = item.GetName();

                if (id.IsEmpty() || name.IsEmpty())
                {
                    continue;
                }

                resources.Add(new TargetResource()
                {
                    Type = "microsoft.graph.microsoft.graph.federatedIdentityCredential",
                    Id = id,
                    DisplayName = name,
                    ModifiedProperties = Array.Empty<ModifiedProperty>()
                });
            }

            return resources;
        }

        /// <summary>
        /// Maps the activity name, or for privileged role operations the operation type, to the
        /// property names the change implies. Only the first matching branch applies. Example: "Set
        /// user manager" gives ["manager"].
        /// </summary>
        private string[] GetActivityModifiedProps(auditLogEvent logEvent)
        {
            var all = new HashSet<string>();

            if (logEvent.activityDisplayName == "Add member to group"
                || logEvent.activityDisplayName == "Remove member from group"
                || logEvent.activityDisplayName == "Add member to role"
                || logEvent.activityDisplayName == "Remove member from role"
                || logEvent.activityDisplayName == "Add member to administrative unit"
                || logEvent.activityDisplayName == "Remove member from administrative unit")
            {
                all.Add("members");
            }
            else if (logEvent.activityDisplayName == "Add owner to group"
                || logEvent.activityDisplayName == "Remove owner from group"
                || logEvent.activityDisplayName == "Add owner to application"
                || logEvent.activityDisplayName == "Remove owner from application"
                || logEvent.activityDisplayName == "Add owner to service principal"
                || logEvent.activityDisplayName == "Remove owner from service principal")
            {
                all.Add("owners");
            }
            else if (logEvent.activityDisplayName == "Add scoped member to role"
                || logEvent.activityDisplayName == "Remove scoped member from role")
            {
                all.Add("scopedRoleMembers");
            }
            else if (logEvent.operation == "AdminRemovePermanentGrantedRole"
                || logEvent.operation == "AssignPermanentGrantedRole"
                || logEvent.operation == "AssignGrantedRole"
                || logEvent.operation == "AdminRemoveGrantedRole"
                || logEvent.operation == "RemoveGrantedRole"
                )
            {
                // These grant and removal operations touch both scoped and plain role membership.
                all.Add("scopedRoleMembers");
                all.Add("members");

            }
            else if (logEvent.activityDisplayName.IsAnyOf("Add app role assignment grant to user",
                "Add app role assignment to group",
                "Add app role assignment to service principal",
                "Remove app role assignment from user",
                "Remove app role assignment from group",
                "Remove app role assignment from service principal"))
            {
                all.Add("appRoleAssignments");
                all.Add("va_appRoleAssignments");

            }
            else if (logEvent.activityDisplayName == "Set user manager")
            {
                all.Add("manager");
            }
            else if (logEvent.activityDisplayName == "Set domain authentication")
            {
                all.Add("federationConfiguration");
            }

            return all.ToArray();
        }

        /// <summary>
        /// Reads the new-manager property and takes its first comma-separated part, then the text
        /// after the last '='. The result is returned only when it parses as a GUID. Example:
        /// "x=G,y=z" gives "x=G", then G.
        /// </summary>
        private string GetCustomLinkTargetId(IEnumerable<ModifiedProperty> props)
        {
            var manager = props.FirstOrDefault(item => item.DisplayName == AzureAuditConstants.NewManager);

            // Link target by new manager
            if (manager != null && manager.NewValueString != null)
            {
                var managerId = manager.NewValueString.Split(",")?.FirstOrDefault()?.Split("=")?.LastOrDefault();

                if (managerId != null && Guid.TryParse(managerId, out var guidValue))
                {
                    return managerId;
                }
            }

            return null;
        }

        /// <summary>
        /// One part of a split event. Id is shared by all parts, Index gives this part's position,
        /// Count gives the total number of parts, and Body is this part's piece of the serialized
        /// payload.
        /// </summary>
        internal class EventSequenceItem
        {
            internal string Id { get; set; }

            internal int Index { get; set; }

            internal int Count { get; set; }

            internal string Body { get; set; }
        }
    }
}

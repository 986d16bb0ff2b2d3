/*
 * Turns Azure directory audit records from the unified log into audit log entries, and skips any
 * record whose resultType is "failure". ConvertEventsAsync handles only AzureDirectoryEvent input;
 * anything else yields an empty list. The base class's CreateGenericEventAsync builds a first
 * entry, and the Azure extended properties are layered over it. Each object in the serialized
 * additionalTargets property then produces a cloned entry, and the primary entry and its clones
 * point at each other through linkedTargetId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Audit.Converters.WindowsEventLog;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Audit {
    public class AzureUnifiedTransformer : UnifiedLogTransformer {
        private readonly IGraphSerializer serializer;

        public AzureUnifiedTransformer(Contracts.IAuditIdentityLookup identityLookup, IGraphSerializer serializer, ILog logger) : base(identityLookup, logger) {
            this.serializer = serializer;
        }

        /// <summary>
        /// Any other UnifiedLogEvent subtype falls through and returns an empty list, not null.
        /// </summary>
        public override async Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(UnifiedLogEvent nativeEvent) {
            var result = new List<auditLogEvent>();

            if (nativeEvent is AzureDirectoryEvent) {
                result.AddRange(await CreateAzureEventsAsync(nativeEvent as AzureDirectoryEvent));
            }

            return result;
        }

        private async Task<IEnumerable<auditLogEvent>> CreateAzureEventsAsync(AzureDirectoryEvent nativeEvent) {
            var events = new List<auditLogEvent>();

            // The match is case-insensitive, so "Failure" is dropped too; a missing resultType
            // (null) passes and is copied into result further down.
            var result = GetExtProperty(nativeEvent, "resultType");
            if (string.Equals(result, "failure", StringComparison.OrdinalIgnoreCase)) {
                return Array.Empty<auditLogEvent>();
            }

            var initiatorId = GetExtProperty(nativeEvent, "actorObjectId");
            var initiatorName = GetExtProperty(nativeEvent, "actorUPN");
            var initiatorType = GetExtProperty(nativeEvent, "actorObjectClass");
            // The standard category wins, and extendedAuditEventCategory is read only when
            // auditEventCategory is absent.
            var category = GetExtProperty(nativeEvent, "auditEventCategory") ?? GetExtProperty(nativeEvent, "extendedAuditEventCategory");
            var correlationId = GetExtProperty(nativeEvent, "correlationId");
            var targetId = GetExtProperty(nativeEvent, "targetObjectId");
            var targetName = GetExtProperty(nativeEvent, "targetName") ?? GetExtProperty(nativeEvent, "targetUPN");
            var modifiedProps = GetModifiedProperties(nativeEvent.ModifiedProperties);

            var logEvent = await CreateGenericEventAsync(nativeEvent);
            logEvent.initiatorId = initiatorId ?? logEvent.initiatorId;
            // Unlike id and name, the type has no fallback to the generic event's value; the
            // mapped actorObjectClass always overwrites it.
            logEvent.initiatorType = initiatorType.AzureTypeToGraph();
            logEvent.initiatorName = initiatorName ?? logEvent.initiatorName;
            logEvent.category = category;
            logEvent.correlationId = correlationId;
            // This must run before targetId is replaced on the next line, so the last fallback is
            // the generic event's own targetId, not the Azure targetObjectId.
            logEvent.targetName = targetName ?? logEvent.targetName ?? logEvent.targetId;
            logEvent.targetId = targetId ?? logEvent.targetId;
            // Only display names are kept, de-duplicated by exact string; old and new values are
            // discarded here.
            logEvent.modifiedProperties = modifiedProps.Select(item => item.DisplayName).Distinct().ToArray();
            logEvent.result = result;

            events.Add(logEvent);

            var additionalTargetsRaw = GetExtProperty(nativeEvent, "additionalTargets");
            // A null result or an empty array skips the fan-out, leaving a single entry.
            var additionalTargets = serializer.Deserialize<GraphObject[]>(additionalTargetsRaw);

            if (additionalTargets != null && additionalTargets.Any()) {
                // The primary entry links to the first additional target only. The clones below
                // copy this value but overwrite it with the primary's targetId.
                logEvent.linkedTargetId = additionalTargets[0].Get<string>("ObjectID");
                var additionalTargetUpdatedPropsRaw = GetExtProperty(nativeEvent, "targetIncludedUpdatedProperties");
                var addTargetUpdated = serializer.Deserialize<string[]>(additionalTargetUpdatedPropsRaw);

                foreach (var addTarget in additionalTargets) {
                    var @event = logEvent.Clone<auditLogEvent>();
                    @event.linkedTargetId = logEvent.targetId;
                    @event.targetId = addTarget.Get<string>("ObjectID");
                    @event.targetName = addTarget.GetAny<string>("UPN", "DisplayName", "Name", "WellKnownObjectName") ?? @event.targetId;
                    @event.targetType = addTarget.Get<string>("ObjectClass").AzureTypeToGraph();
                    // Every clone gets the same targetIncludedUpdatedProperties list, or null when
                    // it is absent or does not deserialize.
                    @event.modifiedProperties = addTargetUpdated != null
                        ? addTargetUpdated.Distinct().ToArray()
                        : null;

                    events.Add(@event);
                }
            }

            return events;
        }

        /// <summary>
        /// Lookup is case-insensitive on the property name, and the first match wins. It returns
        /// null when the list is missing or no entry matches.
        /// </summary>
        private string GetExtProperty(AzureDirectoryEvent nativeEvent, string prop) {
            if (nativeEvent.ExtendedProperties == null)
                return null;

            var item = nativeEvent.ExtendedProperties.FirstOrDefault(item => string.Equals(item.Name, prop, StringComparison.OrdinalIgnoreCase));
            return item?.Value;
        }

        private IEnumerable<ModifiedProperty> GetModifiedProperties(UnifiedModifiedProperty[] propItems) {
            var result = new List<ModifiedProperty>();

            foreach (var propItem in propItems) {
                var item = new ModifiedProperty();
                // Leading and trailing dots are removed first, so a name like "Included Updated
                // Properties." still hits the exact, case-sensitive skip test below.
                item.DisplayName = propItem.Name.Trim('.');

                if (item.DisplayName == "Included Updated Properties") continue;

                // Each Trim removes only its own characters from both ends, in order. For example,
                // ["abc"] loses its brackets to become "abc" and then its quotes to become abc.
                item.OldValueString = propItem.OldValue?.Trim('[', ']').Trim('"').Trim('\r').Trim('\n');
                item.NewValueString = propItem.NewValue?.Trim('[', ']').Trim('"').Trim('\r').Trim('\n');

                result.Add(item);
            }

            return result;
        }
    }
}

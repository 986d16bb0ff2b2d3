/*
 * Resolves graph objects to soft links pointing at their live object and checks those links
 * against risk exclusions. IsExcluded calls ToLiveSoftLink, which chooses among the
 * history-record, last-state and plain conversions.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using static Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public static class RiskExtension
    {
        /// <summary>
        /// Returns false when the exclusions are null or empty, or when the target is null.
        /// Otherwise it matches the exclusions against the target's live link.
        /// </summary>
        public static bool IsExcluded(this IEnumerable<riskExclusionItem> exclusions, GraphObject target)
        {
            if (exclusions?.Any() != true || target is null)
                return false;

            var softlink = target.ToLiveSoftLink();
            var id = softlink.id;
            var type = softlink.linkType;

            // The ids must be equal. When the link has no type, an id match alone excludes. For
            // example, id "a" with type null matches any exclusion whose entity id is "a".
            return exclusions.Any(c => c?.entity?.id == id && (type == null || c?.entity?.linkType == type));
        }

        /// <summary>
        /// Returns null only for a null input. Otherwise the result may still fail IsValidLink if
        /// even the fallback below yields nothing.
        /// </summary>
        public static softLink ToLiveSoftLink(this GraphObject targetObject)
        {
            if (targetObject is null)
                return null;

            softLink result = null;

            // History records are checked first. Other objects whose original path differs from
            // their own path count as last states. Everything else uses the plain soft-link
            // conversion.
            if (targetObject.IsObjectType("cyverex.graph.historyRecord"))
                result = RecordToLink(targetObject);
            else if (IsLastState(targetObject))
                result = LastStateToLink(targetObject);
            else
                result = targetObject.ToSoftLink();

            // If the first attempt is missing or invalid, this tries the object's "lastState"
            // property. When that property is absent or not a GraphObject, the cast gives null,
            // LastStateToLink returns null, and the earlier result is kept.
            if (result?.IsValidLink() != true)
                result = (targetObject.Get("lastState") as GraphObject).LastStateToLink() ?? result;

            return result;
        }

        /// <summary>
        /// Builds a link from the record's targetObjectName and its original path, original id and
        /// nested type, so the link points at the recorded object rather than the record.
        /// </summary>
        private static softLink RecordToLink(this GraphObject record)
        {
            if (record is null)
                return null;

            var objectName = record.Get<string>("targetObjectName", null);
            var livePath = record.GetOriginalPath();
            var originalId = record.GetOriginalId();
            var type = record.GetNestedType();

            return new softLink() { objectName = objectName, id = originalId, objectPath = livePath, linkType = type };
        }

        /// <summary>
        /// True only when an original path exists and is not the object's own path. An object at
        /// its original location is therefore treated as live.
        /// </summary>
        private static bool IsLastState(this GraphObject entity)
        {
            var path = entity.GetOriginalPath();
            return !path.IsEmpty() && !path.Is(entity.GetObjectPath());
        }

        /// <summary>
        /// Accepts null because ToLiveSoftLink calls it on the result of an "as" cast. It uses the
        /// object's own name and type with its original path and id.
        /// </summary>
        private static softLink LastStateToLink(this GraphObject lastState)
        {
            if (lastState is null)
                return null;

            var objectName = lastState.GetObjectName();
            var livePath = lastState.GetOriginalPath();
            var originalId = lastState.GetOriginalId();
            var objectType = lastState.GetObjectType();

            return new softLink() { objectName = objectName, id = originalId, objectPath = livePath, linkType = objectType };
        }
    }
}

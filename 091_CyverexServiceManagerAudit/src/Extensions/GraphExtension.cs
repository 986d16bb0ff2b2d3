/*
 * Reads typed audit fields from a GraphObject and classifies system objects by their object type
 * string. Each field read passes an empty string, zero or none as the default for the field. The
 * helpers share no state, and each one only reads the object it is given.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Audit.Extensions
{
    internal static class GraphExtension
    {
        internal static objectChangeType GetChangeType(this GraphObject item)
        {
            return item.Get<objectChangeType>(
                    "changeType",
                objectChangeType.none);
        }

        internal static string GetOriginatingSystemId(this GraphObject item)
        {
            return item.Get<string>("originatingSystemId", String.Empty);
        }

        internal static string GetInvocationId(this GraphObject item)
        {
            return item.Get<string>("invocationId", String.Empty);
        }

        /// <summary>
        /// The stored integer is cast straight to the enum, so an absent kind becomes value 0 and
        /// unknown numbers pass through unchecked.
        /// </summary>
        internal static historyRecordKind GetRecordKind(this GraphObject record)
        {
            return (historyRecordKind)record.Get<int>("kind", 0);
        }

        /// <summary>
        /// HasFlag tests bits, so a kind that combines Generated with other flags still counts as
        /// generated.
        /// </summary>
        internal static bool IsGeneratedKind(this GraphObject record)
        {
            historyRecordKind kind = GetRecordKind(record);

            return kind.HasFlag(historyRecordKind.Generated);
        }

        internal static int GetRecordType(this GraphObject item)
        {
            return item.Get<int>("recordType", 0);
        }

        internal static string GetSourceId(this GraphObject item)
        {
            return item.Get<string>("sourceId", String.Empty);
        }

        /// <summary>
        /// The id may sit under the added or the removed form of the property name. The added form
        /// wins when both exist, and null is returned when neither does.
        /// </summary>
        internal static string GetInternalId(this GraphObject record)
        {
            string result = record.Get<string>(
                PropName.MakeAdded("internalId"),
                null);

            if (result == null)
            {
                result = record.Get<string>(
                    PropName.MakeRemoved("internalId"),
                    null);
            }

            return result;
        }

        internal static bool IsAdDomain(this GraphObject system)
        {
            string type = system.GetObjectType();

            return type == ("microsoft.ad.msAdPartition")
                || type == ("microsoft.ad.msAdDomain")
                || type == ("cyverex.graph.managedPartition");
        }

        internal static bool IsOfficeTenant(this GraphObject system)
        {
            string type = system.GetObjectType();

            return type == ("microsoft.graph.msGraphTenant")
                || type == ("cyverex.graph.managedTenant");
        }

        internal static void BreakOnIdMatch(this GraphObject entity, string originalId)
        {
        }
    }
}

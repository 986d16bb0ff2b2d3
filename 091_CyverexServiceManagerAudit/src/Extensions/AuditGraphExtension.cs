/*
 * Reads typed properties from GraphObject audit records and systems, giving back a default (none,
 * an empty string or 0) when a property is absent. Added and removed values sit under keys built
 * by HistoryRecordProps.MakeAdded and MakeRemoved, so GetAdded, GetRemoved, the HasAddedValue and
 * HasRemoveValue checks and GetInternalId all depend on that one naming scheme. IsAdDomain and
 * IsOfficeTenant sort a system by its object type string alone.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit.Extensions;

static class AuditGraphExtension
{
    internal static objectChangeType GetChangeType(this GraphObject item)
    {
        return item.Get("changeType", objectChangeType.none);
    }

    internal static string GetOriginatingSystemId(this GraphObject item)
    {
        return item.Get<string>("originatingSystemId", string.Empty);
    }

    internal static string GetInvocationId(this GraphObject item)
    {
        return item.Get<string>("invocationId", string.Empty);
    }

    internal static historyRecordKind GetRecordKind(this GraphObject record)
    {
        // The kind is stored as a plain int and cast to the flags enum, so a missing value becomes
        // kind 0.
        return (historyRecordKind)record.Get<int>("kind", 0);
    }

    internal static bool IsGeneratedKind(this GraphObject record)
    {
        var kind = record.GetRecordKind();
        // HasFlag is true when every bit of generated is set in the stored kind, so a kind that
        // also carries other flags still counts as generated.
        return kind.HasFlag(historyRecordKind.generated);
    }

    internal static int GetRecordType(this GraphObject item)
    {
        return item.Get<int>("recordType", 0);
    }

    internal static string GetSourceId(this GraphObject item)
    {
        return item.Get<string>("sourceId", string.Empty);
    }

    internal static string GetInternalId(this GraphObject record)
    {
        // The added value wins, and the removed value is the fallback, as for a deletion record
        // that only lists the old internalId. This relies on GetAdded returning null, the default
        // for string, when no added value exists.
        return record.GetAdded<string>("internalId") ??
            record.GetRemoved<string>("internalId");
    }

    internal static T GetAdded<T>(this GraphObject record, string name, T defaultValue = default)
    {
        return record.Get(HistoryRecordProps.MakeAdded(name), defaultValue);
    }

    internal static T GetRemoved<T>(this GraphObject record, string name, T defaultValue = default)
    {
        return record.Get(HistoryRecordProps.MakeRemoved(name), defaultValue);
    }

    internal static bool HasRemoveValue(this GraphObject record, string name)
    {
        return record.IsNotNullValue(HistoryRecordProps.MakeRemoved(name));
    }

    internal static bool HasAddedValue(this GraphObject record, string name)
    {
        return record.IsNotNullValue(HistoryRecordProps.MakeAdded(name));
    }

    internal static bool IsAdDomain(this GraphObject system)
    {
        var objectType = system.GetObjectType();

        // A switch on a string compares exact text, so any other spelling or casing, or a null
        // type, yields false.
        return objectType switch
        {
            "microsoft.ad.msAdPartition" or "microsoft.ad.msAdDomain" or
            "cyverex.graph.managedPartition" => true,
            _ => false,
        };
    }

    internal static bool IsOfficeTenant(this GraphObject system)
    {
        var objectType = system.GetObjectType();

        return objectType switch
        {
            "microsoft.graph.msGraphTenant" or "cyverex.graph.managedTenant" => true,
            _ => false,
        };
    }

    internal static void BreakOnIdMatch(this GraphObject entity, string originalId)
    {
    }
}

using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;

using log4net;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup.Extensions
{
    static class GraphExtension
    {
        public static bool IsSynced(this GraphObject item)
        {
            return item.Get<bool>("onPremisesSyncEnabled");
        }

        public static string GetOdataType(this GraphObject item)
        {
            // A missing type yields an empty string. The leading '#' of the annotation is stripped
            // so it compares against plain type names.
            return item.Get<string>("@odata.type", string.Empty).TrimStart('#');
        }

        public static string GetLinkPath(this GraphObject item)
        {
            return item.Get<string>("path");
        }

        public static string GetOnPremImmutableId(this GraphObject item)
        {
            return item.Get<string>("onPremisesImmutableId");
        }

        public static string GetOnPremSid(this GraphObject item)
        {
            return item.Get<string>("onPremisesSecurityIdentifier");
        }

        public static string GetDeviceId(this GraphObject item)
        {
            return item.Get<string>("deviceId");
        }

        internal static string GetLinkId(this GraphObject item)
        {
            return item.Get<string>("id");
        }

        internal static objectChangeType GetChangeType(this GraphObject item)
        {
            return item.Get<objectChangeType>("changeType");
        }

        internal static string GetCorrelationId(this GraphObject item)
        {
            return item.Get<string>("correlationId");
        }

        internal static string GetCheckpointId(this GraphObject item)
        {
            return item.Get<string>("checkPointId");
        }

        internal static bool IsHardDeleted(this GraphObject item)
        {
            return item.Get<bool>("hardDeleted");
        }

        internal static bool IsDeleted(this GraphObject item)
        {
            // The item counts as deleted when the field has any non-null value, whatever that
            // value is.
            return item.IsNotNullValue("deletedDateTime");
        }

        internal static DateTime GetSnapshotDateTime(this GraphObject item)
        {
            return item.Get<DateTimeOffset>("snapshotDateTime").UtcDateTime;
        }

        internal static DateTime GetDeletedDateTime(this GraphObject item)
        {
            return item.Get<DateTimeOffset>("deletedDateTime").UtcDateTime;
        }

        internal static bool IsOfficeObject(this GraphObject item)
        {
            return item.GetObjectType().IsOfficeObjectType();
        }

        internal static bool IsOfficeObjectType(this string objectType)
        {
            // Null type gives false rather than throwing.
            return objectType?.StartsWith("microsoft.graph") == true;
        }

        internal static bool IsDeltaRemoved(this GraphObject item)
        {
            // Checks that the "@removed" marker is present, whatever its value.
            return item.IsValueSet("@removed");
        }

        internal static bool IsDirectoryObject(this GraphObject item)
        {
            return item.GetObjectType()?.StartsWith("microsoft.ad") == true;
        }

        internal static historyRecordKind GetRecordKind(this GraphObject record)
        {
            // The stored int is cast directly; unknown values pass through unchecked.
            return (historyRecordKind)record.Get<int>("kind");
        }

        internal static void SetSnapshotTime(this GraphObject item, DateTime time)
        {
            item.Set("snapshotDateTime", time);
        }

        /// <summary>
        /// Any IEnumerable&lt;GraphObject&gt; counts, even an empty one. A plain IList must be
        /// non-empty and hold only GraphObject items.
        /// </summary>
        internal static bool IsGraphCollection(this object value)
        {
            if (value is IEnumerable<GraphObject>)
            {
                return true;
            }
            else if (value is IList)
            {
                var list = value as IList;
                return list.Count > 0 && list.OfType<GraphObject>().Count() == list.Count;
            }

            return false;
        }

        internal static bool IsIncrementalCollection(this object value)
        {
            return value.IsGraphCollection();
        }
    }
}

/*
 * Reads fixed-name properties out of GraphObject property bags, so callers get typed sync flags,
 * on-premises identifiers, change metadata and UTC timestamps without repeating key strings. It
 * also sorts objects by the prefix of their object type and spots deleted directory entries by
 * their distinguished name. The Value region checks whether an arbitrary property value holds
 * GraphObject items and converts it, optionally to a derived type through the schema.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Extensions;

internal static class BackupGraphExtension {
  public static bool IsSynced(this GraphObject item) => item.Get<bool>("onPremisesSyncEnabled");

  /// <summary>
  /// The leading '#' of the OData type annotation is stripped, so "#microsoft.graph.user" becomes
  /// "microsoft.graph.user"; a missing annotation gives an empty string rather than null.
  /// </summary>
  public static string GetOdataType(this GraphObject item) => item.Get<string>("@odata.type", string.Empty).TrimStart('#');

  public static string GetLinkPath(this GraphObject item) => item.Get<string>("path");

  public static string GetOnPremImmutableId(this GraphObject item) => item.Get<string>("onPremisesImmutableId");
  public static string GetOnPremSid(this GraphObject item) => item.Get<string>("onPremisesSecurityIdentifier");

  public static string GetDeviceId(this GraphObject item) => item.Get<string>("deviceId");

  internal static string GetLinkId(this GraphObject item) => item.Get<string>("id");

  internal static objectChangeType GetChangeType(this GraphObject item) => item.Get<objectChangeType>("changeType");
  internal static string GetCorrelationId(this GraphObject item) => item.Get<string>("correlationId");
  internal static string GetCheckpointId(this GraphObject item) => item.Get<string>("checkPointId");
  /// <summary>
  /// The offset is normalised to UTC, so 10:00+02:00 is returned as 08:00.
  /// </summary>
  internal static DateTime GetSnapshotDateTime(this GraphObject item) => item.Get<DateTimeOffset>("snapshotDateTime").UtcDateTime;

  internal static DateTime GetDeletedDateTime(this GraphObject item) => item.Get<DateTimeOffset>("deletedDateTime").UtcDateTime;

  internal static bool IsOfficeObject(this GraphObject item) => IsOfficeObjectType(item.GetObjectType());

  /// <summary>
  /// A null type gives false instead of throwing.
  /// </summary>
  internal static bool IsOfficeObjectType(this string objectType) => objectType != null && objectType.StartsWith("microsoft.graph");
  /// <summary>
  /// Both the literal \0ADEL: marker and a Deleted Objects container, under either Configuration or
  /// the domain root, must be present; the container check ignores case, the marker check does not.
  /// A null item or empty name gives false.
  /// </summary>
  internal static bool IsDeletedDistinguishedName(this GraphObject item) {
    var distinguishedName = item?.Get<string>("distinguishedName");

    return !string.IsNullOrEmpty(distinguishedName) && distinguishedName.Contains(@"\0ADEL:") &&
           (distinguishedName.Contains("CN=Deleted Objects,CN=Configuration,DC=", StringComparison.OrdinalIgnoreCase) ||
            distinguishedName.Contains("CN=Deleted Objects,DC=", StringComparison.OrdinalIgnoreCase));
  }

  internal static bool IsDirectoryObject(this GraphObject item) {
    var objectType = item.GetObjectType();
    return objectType != null && objectType.StartsWith("microsoft.ad");
  }

  /// <summary>
  /// The stored integer is cast straight to the enum, so numbers without a named member pass
  /// through unchecked.
  /// </summary>
  internal static historyRecordKind GetRecordKind(this GraphObject record) => (historyRecordKind)record.Get<int>("kind");

  internal static void SetSnapshotTime(this GraphObject item, DateTime time) => item.Set("snapshotDateTime", time);

  #region Value

  /// <summary>
  /// A typed sequence counts even when empty, but an untyped list counts only when non-empty, and
  /// only its first element is checked.
  /// </summary>
  internal static bool IsGraphCollection(this object value) => value switch {
    IEnumerable<GraphObject> => true,
    IList { Count: > 0 } collection => collection[0] is GraphObject,
    _ => false
  };

  internal static bool IsIncrementalCollection(this object value) => value.IsGraphCollection();

  /// <summary>
  /// Returns null, not an empty sequence, when the value cannot be treated as GraphObject items.
  /// </summary>
  internal static IEnumerable<GraphObject> AsGraphCollection(this object value) {
    if (value is IEnumerable<GraphObject> tEnumerable)
      return tEnumerable;

    if (value is not IList collection)
      return null;

    var typedCollection = collection.OfType<GraphObject>();
    // Every element must be a GraphObject; a list of three holding one string yields 2 against 3,
    // so null.
    return typedCollection.Count() == collection.Count ? typedCollection : null;
  }

  /// <summary>
  /// A null result propagates, and each item is converted with the given schema, which may be left
  /// as default.
  /// </summary>
  public static IEnumerable<T> AsGraphCollection<T>(this object value,
    ISchema schema = default) where T : GraphObject, new() =>
    value.AsGraphCollection()
      ?.Select(a => a.ToDerivedType<T>(schema));

  #endregion
}

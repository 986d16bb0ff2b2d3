/*
 * Extension methods read and write well-known properties on GraphObject property bags, and convert
 * untyped graphs into schema-derived CLR types. Collection helpers turn a property value into a
 * GraphObject sequence, whether it holds a single GraphObject, a typed sequence or a mixed object
 * list. ToDerivedType then rebuilds typed instances recursively, using the ISchema passed in or,
 * when none is given, the static SchemaInstance. The category and key-value setters read the
 * current list, update the entry whose name matches case-insensitively or append a new one, and
 * write the list back. The delta helpers read the removed marker's reason to tell soft deletes
 * ("changed") from hard deletes ("deleted").
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Extensions
{
	public static class GraphExtension
	{
		/// <summary>
		/// Shared fallback schema used by ToDerivedType only when no schema argument is passed;
		/// while it is null, abstract target types cannot be resolved and the input graph is
		/// returned unconverted.
		/// </summary>
		public static ISchema SchemaInstance = null;

		/// <summary>
		/// Returns null when item or the named property is missing; otherwise the result is a
		/// deferred Select, so every enumeration calls ToDerivedType again and converted instances
		/// are not cached between enumerations.
		/// </summary>
		public static IEnumerable<T> GetAsGraphCollection<T>(this GraphObject item, string name, ISchema? schema = null) where T : GraphObject, new()
		{
			if (item == null)
				return null;

			var results = item.GetAsGraphCollection(name);
			return results == null
				? null
				: results
					.Select(a => ToDerivedType<T>(a, schema));
		}

		public static IEnumerable<GraphObject> GetAsGraphCollection(this GraphObject item, string name)
			=> (item == null)
				? null
				: item.Get(name)
					?.GetAsGraphCollection();

		/// <summary>
		/// The checks run in order: an already-typed sequence is returned as is, even when empty,
		/// while a mixed object list is accepted only if it is non-empty and every element is a
		/// GraphObject. For example [graphA, graphB] yields a two-element array, while [graphA,
		/// "x"] or an empty object list yields null.
		/// </summary>
		public static IEnumerable<GraphObject> GetAsGraphCollection(this object? value)
		{
			//Already a collection
			if (value is IEnumerable<GraphObject> asCollection)
				return asCollection;

			//Single item
			if (value is GraphObject singleItem)
				return new[] { singleItem };

			//Multiple items
			if (value is IEnumerable<object> collection)
			{
				// OfType is lazy, so the source is walked by Any, by both Count calls and again by
				// ToArray.
				var casted = collection
					.OfType<GraphObject>();

				if (collection.Any() && casted.Count() == collection.Count())
					return casted
						.ToArray();
			}

			//None found
			return null;
		}

		/// <summary>
		/// Unlike GetAsGraphCollection, elements are not filtered by type. A non-generic IList is
		/// wrapped with OfType&lt;object&gt;, which skips null entries, and a string value returns
		/// null because IEnumerable&lt;char&gt; does not convert to IEnumerable&lt;object&gt;.
		/// </summary>
		public static IEnumerable<object> GetCollection(this GraphObject? graph, string name)
		{
			if (graph == null || name == null)
				return null;

			var value = graph.Get(name);
			if (value == null)
				return null;

			if (value is IEnumerable<object> casted)
				return casted;

			var test = value as IList;
			if (test != null)
				return test.OfType<object>();

			return null;
		}

		public static string? GetId(this GraphObject item)
			=> item.Get<string>(PropName.Id);

		/// <summary>
		/// Parsing and reformatting gives a normalized form: a braced or uppercase GUID comes back
		/// as lowercase hyphenated text, while ids that do not parse yield null rather than the raw
		/// string.
		/// </summary>
		public static string GetIdAsGuidString(this GraphObject item)
		{
			var id = item.GetId();
			if (id != null && Guid.TryParse(id, out var parsedId))
				return parsedId.ToString();

			return null;
		}

		public static Guid? GetIdAsGuid(this GraphObject item)
		{
			var id = item.GetId();
			if (id != null && Guid.TryParse(id, out var parsedId))
				return parsedId;

			return null;
		}

		public static void SetId(this GraphObject item, string id)
			=> item.Set(PropName.Id, id, false);

		public static string? GetObjectType(this GraphObject item)
			=> item.Get<string>(PropName.ObjectType);

		public static bool IsObjectType(this GraphObject item, string expectedType)
			=> item.IsValueEqual(PropName.ObjectType, new string[] { expectedType });

		/// <summary>
		/// True whenever the removed marker has any value, whatever its reason, so it covers both
		/// soft and hard deletes.
		/// </summary>
		public static bool IsDeltaRemoved(this GraphObject item)
			=> item?.IsValueSet(PropName.Removed) == true;

		/// <summary>
		/// The removed marker must itself be a GraphObject whose reason equals "changed" exactly
		/// (case-sensitive); a missing reason reads as an empty string and gives false.
		/// </summary>
		public static bool IsDeltaSoftDeleted(this GraphObject entity)
		{
			var removed = entity?.Get(PropName.Removed) as GraphObject;
			return removed != null && removed.Get("reason", string.Empty).Equals("changed");
		}

		public static bool IsHardDeleted(this GraphObject item)
			=> item.Get(PropName.HardDeleted, false);

		public static bool IsDeletedTimeSet(this GraphObject item)
			=> item.IsNotNullValue(PropName.DeletedDateTime);

		public static bool IsDeltaHardDeleted(this GraphObject entity)
		{
			var removed = entity?.Get(PropName.Removed) as GraphObject;
			return removed != null && removed.Get("reason", string.Empty).Equals("deleted");
		}

		/// <summary>
		/// Returns true if the property's string value matches any expected value, ignoring case.
		/// An empty property name or a null array returns false, and a missing property reads as
		/// null, so it matches only a null entry in expectedValues.
		/// </summary>
		public static bool IsValueEqual(this GraphObject item, string propName, params string[] expectedValues)
		{
			if (String.IsNullOrEmpty(propName))
				return false;
			var value = item?.Get<string>(propName);
			return (expectedValues == null)
				? false
				: expectedValues
					.Any(ev => String.Equals(ev, value, StringComparison.OrdinalIgnoreCase));
		}

		public static void SetObjectType(this GraphObject item, string type)
			=> item.Set(PropName.ObjectType, type, false);

		public static string? GetNestedType(this GraphObject item)
			=> item.Get<string>(HistoryRecordProps.NestedType);

		public static string? GetDisplayType(this GraphObject item)
					=> item.Get<string>("displayType");

		public static string? GetLinkType(this GraphObject item)
			=> item.Get<string>(PropName.LinkType);

		public static string? GetLastStateId(this GraphObject item)
			=> item.Get<string>(HistoryRecordProps.LastStateId);

		public static string? GetObjectPath(this GraphObject item)
			=> item.Get<string>(PropName.ObjectPath);

		public static string? GetObjectName(this GraphObject item)
			=> item.Get<string>(PropName.ObjectName);

		public static string GetTargetObjectName(this GraphObject item)
			=> item.Get<string>("targetObjectName");

		public static GraphObject GetLastState(this GraphObject item)
			=> item?.Get(PropName.LastState) as GraphObject;

		public static bool IsDisabled(this GraphObject item)
			=> item.Get(PropName.Disabled, false);

		public static void SetObjectPath(this GraphObject item, string path)
			=> item.Set(PropName.ObjectPath, path, true);

		public static string GetOriginalPath(this GraphObject item)
			=> item.Get<string>(PropName.OriginalObjectPath);

		public static string? GetName(this GraphObject item)
			=> item.Get<string>(PropName.Name);

		public static void SetName(this GraphObject item, string name)
			=> item.Set(PropName.Name, name, false);

		public static void SetObjectName(this GraphObject item, string name)
			=> item.Set(PropName.ObjectName, name, false);

		/// <summary>
		/// A missing '#' is added, so "user" and "#user" both store "#user" under the name built by
		/// PropName.MakeOdataType; an empty type leaves the item untouched.
		/// </summary>
		public static void SetOdataType(this GraphObject item, string propertyName, string type)
		{
			if (type.IsEmpty())
				return;

			if (!type.StartsWith('#'))
				type = '#' + type;

			item.Set(PropName.MakeOdataType(propertyName), type, false);
		}

		public static string GetDisplayName(this GraphObject item)
			=> item.Get<string>(PropName.DisplayName);

		public static void SetOriginalId(this GraphObject item, string originalId)
			=> item.Set(PropName.OriginalId, originalId, false);

		public static void SetOriginalPath(this GraphObject item, string originalPath)
			=> item.Set(PropName.OriginalObjectPath, originalPath, false);

		/// <summary>
		/// The stored DateTimeOffset is shifted to UTC, so 10:00+02:00 becomes 08:00.
		/// </summary>
		public static DateTime GetCreationDateTime(this GraphObject item)
			=> item.Get<DateTimeOffset>(PropName.CreatedDateTime).UtcDateTime;

		public static string GetOriginalId(this GraphObject item)
			=> item.Get<string>(PropName.OriginalId);

		public static syncStatus GetSyncStatus(this GraphObject item)
			=> item.Get<syncStatus>(PropName.SyncStatus, syncStatus.undefined);

		public static string GetManagedSystemId(this GraphObject item)
			=> item.Get<string>(PropName.ManagedSystemId);

		public static Guid? GetManagedSystemGuid(this GraphObject item)
		{
			var id = item.Get<string>(PropName.ManagedSystemId);
			if (id != null && Guid.TryParse(id, out var parsedId))
				return parsedId;

			return null;
		}

		public static int GetVersion(this GraphObject item)
			=> item.Get(PropName.Version, 0);
		/// <summary>
		/// Accepts a string array or any string sequence; any other value, including a missing
		/// property, yields an empty array, so the result is never null.
		/// </summary>
		public static string[] GetModifiedProps(this GraphObject record)
		{
			var value = record.Get(HistoryRecordProps.ModifiedProperties);
			return (((value as string[])
					?? (value as IEnumerable<string>)?.ToArray())
						?? Array.Empty<string>()
					);
		}

		public static string? GetJoinedModifiedProps(this GraphObject record)
		{
			if (record == null)
				return null;

			var props = record.GetModifiedProps();
			if (props == null)
				return null;

			return PropName.JoinValues(props);
		}

		/// <summary>
		/// Names are compared case-insensitively, and a record with no modified properties returns
		/// false.
		/// </summary>
		public static bool HasAnyModified(this GraphObject record, params string[] props)
		{
			var modifidProps = record.GetModifiedProps();
			if (modifidProps == null || !modifidProps.Any())
				return false;

			return props
				.Any(p => modifidProps.Any(m => m.Equals(p, StringComparison.OrdinalIgnoreCase)));
		}

		/// <summary>
		/// When modifications exist but props is empty, All over an empty list returns true.
		/// </summary>
		public static bool HasAllModified(this GraphObject record, params string[] props)
		{
			var modifidProps = record.GetModifiedProps();
			if (modifidProps == null || !modifidProps.Any())
				return false;

			return props
				.All(p => modifidProps.Any(m => m.Equals(p, StringComparison.OrdinalIgnoreCase)));
		}

		/// <summary>
		/// When id parses as a Guid, each candidate is parsed too and compared as a Guid, so braced
		/// or uppercase forms still match; otherwise a case-insensitive string comparison is used.
		/// Missing candidate values read as an empty string, and null or empty input returns
		/// default.
		/// </summary>
		public static T FindById<T>(this IEnumerable<T> items, string id, string propName = PropName.Id) where T : GraphObject
		{
			Guid parseId;
			if (items == null || !items.Any())
				return default(T);

			if (Guid.TryParse(id, out parseId))
				return items
					.FirstOrDefault(item =>
						{
							Guid cmpId;
							return Guid.TryParse(item.Get(propName, string.Empty), out cmpId) && cmpId == parseId;
						});

			return items
				.FirstOrDefault(item => item.Get(propName, string.Empty).Equals(id, StringComparison.OrdinalIgnoreCase));
		}

		public static GraphObject FindByOriginalId(this IEnumerable<GraphObject> items, string id)
			=> FindById(items, id, PropName.OriginalId);

		public static bool IsOriginalIdEqual(this GraphObject item, string id)
			=> IdExtension.IsIdEqual(item.Get<string>(PropName.OriginalId), id);

		/// <summary>
		/// Builds a new object holding only the top-level non-graph properties; nested values are
		/// dropped rather than flattened, and the source is left as it was.
		/// </summary>
		public static GraphObject RemoveNestedObjects(this GraphObject graph)
		{
			var flatGraph = new GraphObject();
			foreach (var property in graph)
				if (!graph.IsNestedGraph(property.Key))
					flatGraph.Set(property.Key, property.Value, true);

			return flatGraph;
		}
		public static bool IsNestedGraph(this GraphObject graph, string name)
			=> IsGraphValue(graph.Get(name));

		/// <summary>
		/// A mixed object list counts as a graph value only if all its elements are graphs, so an
		/// empty object list passes here even though GetAsGraphCollection rejects it.
		/// </summary>
		public static bool IsGraphValue(this object? value)
			=> (value == null)
				? false
				: (value is GraphObject)
					|| (value is IEnumerable<GraphObject>)
					|| ((value is IEnumerable<object> collection)
						&& collection.All(item => (item is GraphObject)));

		/// <summary>
		/// True only if some property whose name PropName classes as a delta link or collection
		/// delta also holds a graph value.
		/// </summary>
		public static bool HasDeltaLinks(this GraphObject obj)
			=> obj.Properties
				.Any(a => (PropName.IsDeltaLink(a.Key) || PropName.IsCollectionDelta(a.Key)) && IsGraphValue(a.Value));

		public static bool IsValidLink(this softLink link)
			=> (link != null)
				&& !StringExtension.IsEmpty(link.id)
				&& !StringExtension.IsEmpty(link.objectName)
				&& !StringExtension.IsEmpty(link.objectPath);

		/// <summary>
		/// An existing softLink is returned as the same reference. Otherwise each field takes the
		/// first value found in a fallback chain: the id from id and then original id, and the name
		/// from objectName, displayName and then name.
		/// </summary>
		public static softLink ToSoftLink(this GraphObject graphObject)
		{
			var link = graphObject as softLink;
			if (link != null)
				return link;

			if (graphObject == null)
				return null;

			link = new softLink
			{
				id = graphObject.GetId() ?? graphObject.GetOriginalId(),
				linkType = graphObject.GetObjectType() ?? graphObject.Get<string>(Cyverex.ServiceManager.Schema.Contracts.Constants.PropName.LinkType),
				objectName = graphObject.GetObjectName() ?? graphObject.GetDisplayName() ?? graphObject.GetName(),
				objectPath = graphObject.GetObjectPath() ?? graphObject.GetOriginalPath()
			};
			// When no name was found but an id exists, one is built from the id, for example
			// linkType "user" and id "42" give "user : 42".
			if (link.objectName.IsEmpty() && !link.id.IsEmpty())
			{
				if (link.linkType.IsEmpty())
					link.objectName = link.id;
				else link.objectName = link.linkType + " : " + link.id;
			}

			return link;
		}

		public static void SetCategory(this GraphObject? entity, string name, string value)
			=> entity.SetCategory(new objectCategory { name = name, value = value });

		/// <summary>
		/// Categories are applied in order, so when two share a name (ignoring case) the later
		/// value wins.
		/// </summary>
		public static void AddCategories(this GraphObject entity, IEnumerable<objectCategory> categories)
		{
			if (entity == null || categories == null || !categories.Any())
				return;

			foreach (var category in categories)
				entity.SetCategory(category);
		}


		/// <summary>
		/// When a category with the same name, ignoring case, already exists, that instance's value
		/// is changed in place. Otherwise a new array with the category appended is built, and the
		/// result is always written back to the property.
		/// </summary>
		public static void SetCategory(this GraphObject? entity, objectCategory category)
		{
			if (entity == null)
				return;

			var categories = entity.Get<IEnumerable<objectCategory>?>(PropName.Categories);
			if (categories != null)
			{
				var current = categories.FirstOrDefault(c => c.name.Equals(category.name, StringComparison.OrdinalIgnoreCase));
				if (current != null)
					current.value = category.value;
				else
					categories = categories.Append(category).ToArray();
			}
			else
				categories = new[] { category };

			entity.Set(PropName.Categories, categories, false);
		}

		public static void SetKeyValue(this GraphObject? entity, string propertyName, string key, string value)
			=> entity.SetKeyValue(propertyName, new keyValuePair { name = key, value = value });

		/// <summary>
		/// Entries are applied one by one, so a later duplicate name overwrites an earlier value.
		/// </summary>
		public static void AddKeyValues(this GraphObject? entity, string propertyName, keyValuePair[] keyValues)
		{
			foreach (var keyValue in keyValues)
				entity.SetKeyValue(propertyName, keyValue);
		}

		public static void SetKeyValue(this GraphObject? entity, string propertyName, keyValuePair keyValue)
		{
			if (entity == null)
				return;

			// Reading through GetAsGraphCollection<keyValuePair> converts plain stored graphs into
			// keyValuePair instances, and the converted array then replaces the stored value, so
			// an in-place value change on one of them persists.
			var keyValues = entity.GetAsGraphCollection<keyValuePair>(propertyName)?.ToArray();
			if (keyValues != null)
			{
				var current = keyValues.FirstOrDefault(c => c.name.Equals(keyValue.name, StringComparison.OrdinalIgnoreCase));
				if (current != null)
					current.value = keyValue.value;
				else
				{
					var keyValuesList = keyValues.ToList();
					keyValuesList.Add(keyValue);

					keyValues = keyValuesList.ToArray();
				}
			}
			else
				keyValues = new[] { keyValue };

			entity.Set(propertyName, keyValues, false);
		}

		public static bool IsCategorySet(this GraphObject entity, string name)
		{
			var categories = entity.Get<IEnumerable<objectCategory>?>(PropName.Categories);
			if (categories == null)
				return false;

			return categories.Any(c => c.name.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Categories are read as generic GraphObjects matched by GetName, and their "value"
		/// property is converted to T; a missing name, list or entry returns defaultValue.
		/// </summary>
		public static T GetCategoryValue<T>(this GraphObject? entity, string name, T defaultValue = default(T))
		{
			if (string.IsNullOrEmpty(name))
				return defaultValue;

			var categories = (entity != null) ? entity.GetAsGraphCollection(PropName.Categories) : null;
			if (categories == null)
				return defaultValue;

			var value = categories.FirstOrDefault(c => name.Equals(c.GetName(), StringComparison.OrdinalIgnoreCase));
			if (value == null)
				return defaultValue;

			return value.Get<T>("value", defaultValue);
		}

		/// <summary>
		/// Null returns default, and an object already of type T is returned unchanged without
		/// copying.
		/// </summary>
		public static T ToDerivedType<T>(this GraphObject graphObject, ISchema? schema = null) where T : GraphObject, new()
		{
			if (graphObject == null)
				return default(T);

			if (graphObject is T casted)
				return casted;

			return (T)graphObject.ToDerivedType(typeof(T), schema);
		}

		public static GraphObject ToDerivedType(this GraphObject graphObject, Type targetType, ISchema? schema = null)
		{
			// Target types not derived from GraphObject leave the input unchanged.
			if (!IsGraphDerived(targetType))
				return graphObject;
			if (schema == null)
				schema = SchemaInstance;
			// An abstract target is resolved through the schema from the object's objectType. For
			// example, an abstract base target whose objectType maps to a concrete subclass
			// instantiates that subclass, and a type that cannot be resolved returns the input
			// graph.
			if (targetType.IsAbstract)
			{
				var objectType = graphObject.GetObjectType();
				if (objectType is null || schema is null)
					return graphObject;
				var actualType = schema.GetClrType(objectType);
				if (actualType is null
					|| !targetType.IsAssignableFrom(actualType)
					|| actualType.IsAbstract)
				{
					return graphObject;  // Cannot instantiate abstract type
				}
				targetType = actualType;
			}

			// Activator.CreateInstance needs a public parameterless constructor on the resolved
			// type.
			if (!(Activator.CreateInstance(targetType) is GraphObject instance))
				return graphObject;

			foreach (var property in graphObject.Properties)
			{
				if (property.Value is GraphObject)
				{
					// Nested graphs are converted to the declared type of a same-named CLR
					// property; reflection lookup here is case-sensitive, so a key that differs
					// only in case is copied as is.
					var propType = targetType.GetProperty(property.Key)?.PropertyType;
					if (propType != null)
					{
						instance.Set(property.Key, (property.Value as GraphObject)
							.ToDerivedType(propType, schema), false);
						continue;
					}
				}
				else if (property.Value is IEnumerable<GraphObject>)
				{
					var items = (property.Value as IEnumerable<GraphObject>);
					// Collections are converted only when the target property is an array with a
					// graph-derived element type; GetElementType returns null for List<T>, so
					// list-typed properties fall through and are copied unchanged.
					var arrayType = targetType.GetProperty(property.Key)?.PropertyType?.GetElementType();
					if (arrayType != null && IsGraphDerived(arrayType))
					{
						var array = Array.CreateInstance(arrayType, items.Count());
						for (int i = 0; i < items.Count(); i++)
						{
							var item = items.ElementAt(i);
							// An item whose conversion or assignment throws leaves its slot at the
							// array element's default, null.
							try
							{
								array.SetValue(item?.ToDerivedType(arrayType, schema), i);
							}
							catch
							{
							}
						}
						instance.Set(property.Key, array, false);
						continue;
					}
				}
				instance.Set(property.Key, property.Value, true);
			}

			return instance;
		}

		/// <summary>
		/// An input that is already an array is returned as the same reference instead of being
		/// copied.
		/// </summary>
		public static GraphObject[] EnsureArray(this IEnumerable<GraphObject> items)
			=> items == null
				? null
				: (items as GraphObject[] ?? items.ToArray());


		static bool IsGraphDerived(Type type)
			=> typeof(GraphObject).IsAssignableFrom(type);
	}
}

/*
 * Reads the added and removed link collections that a record stores under keys made by
 * HistoryRecordProps.MakeAdded and MakeRemoved for each link property. The single-property getters
 * return an empty sequence when the key is absent. The params overloads gather several properties
 * into one array. GetLinkIds, GetSoftLinks and GetEntityLinks build on these getters to collect
 * original ids, keep one link type, or add EventHelper target filters.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit
{
	internal static class RecordHelper
	{
		internal static HashSet<string> GetLinkIds(GraphObject record, string linkProp)
		{
			return GetAddedLinks(record, linkProp)
				.Concat(GetRemovedLinks(record, linkProp))
				.Select(item => item.GetOriginalId()!)
				.ToHashSet();
		}

		internal static bool HasAddedLinks(GraphObject record, string linkProp)
		{
			// Only checks that the key exists; it does not look at the collection stored under it.
			return record.Properties.Where(item => HistoryRecordProps.MakeAdded(linkProp) == item.Key).Any();
		}

		internal static bool HasRemovedLinks(GraphObject record, string linkProp)
		{
			return record.Properties.Where(item => HistoryRecordProps.MakeRemoved(linkProp) == item.Key).Any();
		}

		internal static EntityLinks GetEntityLinks(this GraphObject record, params string[] linkProps)
		{
			var links = new EntityLinks();
			var filters = new List<string?>();

			links.Added = GetAddedLinks(record, linkProps);

			if (links.Added?.Any() ?? false)
				filters.Add(EventHelper.BuildLinkTargetFilter(links.Added, "originalId"));

			links.Removed = GetRemovedLinks(record, linkProps);

			if (links.Removed.Any())
				filters.Add(EventHelper.BuildLinkTargetFilter(links.Removed, "originalId"));

			// Filters holds zero, one or two entries, with the added-links filter first when
			// present.
			links.Filters = filters.Where(a => a is not null).ToArray()!;

			return links;
		}

		internal static RecordSoftLinks GetSoftLinks(string linkType, GraphObject record, params string[] linkProps)
		{
			return new RecordSoftLinks()
			{
				Added = GetAddedLinks(record, linkProps).Where(a => a.GetLinkType() == linkType).ToArray(),
				Removed = GetRemovedLinks(record, linkProps).Where(a => a.GetLinkType() == linkType).ToArray(),
			};
		}

		internal static RecordSoftLinks GetLinks(GraphObject record, params string[] linkProps)
		{
			return new RecordSoftLinks()
			{
				Added = GetAddedLinks(record, linkProps),
				Removed = GetRemovedLinks(record, linkProps),
			};
		}

		internal static IEnumerable<GraphObject> GetAddedLinks(this GraphObject record, string linkProp)
		{
			return record.GetAsGraphCollection(HistoryRecordProps.MakeAdded(linkProp)) ?? Array.Empty<GraphObject>();
		}

		internal static IEnumerable<T> GetAddedLinks<T>(GraphObject record, string linkProp) where T : GraphObject, new()
		{
			// The typed read uses the same key as the untyped overload, and null is replaced by an
			// empty array.
			var links = record.GetAsGraphCollection<T>(HistoryRecordProps.MakeAdded(linkProp));

			links ??= Array.Empty<T>();

			return links;
		}

		internal static IEnumerable<GraphObject> GetAddedLinks(GraphObject record, params string[] linkProps)
		{
			// Links come out grouped by property, in the order given in linkProps; ToArray runs
			// the reads once.
			return linkProps
				.SelectMany(prop => GetAddedLinks(record, prop))
				.ToArray();
		}

		internal static IEnumerable<GraphObject> GetRemovedLinks(this GraphObject record, string linkProp)
		{
			return record.GetAsGraphCollection(HistoryRecordProps.MakeRemoved(linkProp)) ?? Array.Empty<GraphObject>();
		}

		internal static IEnumerable<T> GetRemovedLinks<T>(GraphObject record, string linkProp) where T : GraphObject, new()
		{
			// Same as the typed added read, but uses the removed key made by MakeRemoved.
			var links = record.GetAsGraphCollection<T>(HistoryRecordProps.MakeRemoved(linkProp));

			links ??= Array.Empty<T>();

			return links;
		}

		internal static IEnumerable<GraphObject> GetRemovedLinks(GraphObject record, params string[] linkProps)
		{
			return linkProps
				.SelectMany(prop => GetRemovedLinks(record, prop))
				.ToArray();
		}
	}
}

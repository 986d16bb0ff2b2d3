using System.Collections.Generic;
using System.Linq;

using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Cache;

/// <summary>
/// Represents single object state.
/// </summary>
public class EntityState
{
	/// <summary>
	/// Both maps are created lazily, so entities with no link changes carry no dictionaries.
	/// </summary>
	private Dictionary<string, List<CachedLinkItem>> addedLinks;
	private Dictionary<string, List<CachedLinkItem>> removedLinks;

	/// <summary>
	/// Creates a new state item.
	/// </summary>
	public EntityState(string originalId, string lastStateId, string objectType, bool deleted)
	{
		OriginalId = originalId;
		LastStateId = lastStateId;
		ObjectType = objectType;
		Deleted = deleted;
	}

	/// <summary>
	/// Object original id.
	/// </summary>
	public string OriginalId { get; }

	/// <summary>
	/// Last state id if available.
	/// </summary>
	public string LastStateId { get; set; }

	/// <summary>
	/// Change type.
	/// </summary>
	public objectChangeType ChangeType { get; set; }

	/// <summary>
	/// Is deleted.
	/// </summary>
	public bool Deleted { get; set; }

	/// <summary>
	/// Object type.
	/// </summary>
	public string ObjectType { get; set; }

	/// <summary>
	/// Adds new added link part.
	/// </summary>
	public void AddNewLink(string linkProperty, CachedLinkItem linkItem)
	{
		if (addedLinks == null) { addedLinks = new(); }
		AddLink(addedLinks, linkProperty, linkItem);
	}

	/// <summary>
	/// Adds new added link parts.
	/// </summary>
	public void AddNewLinks(string linkProperty, IEnumerable<CachedLinkItem> linkItems)
	{
		if (addedLinks == null) { addedLinks = new(); }
		AddLinks(addedLinks, linkProperty, linkItems);
	}

	/// <summary>
	/// Adds new removed link part.
	/// </summary>
	public void AddRemovedLink(string linkProperty, CachedLinkItem linkItem)
	{
		if (removedLinks == null) { removedLinks = new(); }
		AddLink(removedLinks, linkProperty, linkItem);
	}

	/// <summary>
	/// Adds new removed link parts.
	/// </summary>
	public void AddRemovedLinks(string linkProperty, IEnumerable<CachedLinkItem> linkItems)
	{
		if (removedLinks == null) { removedLinks = new(); }
		AddLinks(removedLinks, linkProperty, linkItems);
	}

	/// <summary>
	/// Gets new link items for a property.
	/// </summary>
	public IList<CachedLinkItem> GetNewLinks(string linkProperty)
	{
		// Null means no links were recorded in that direction, or none for that property.
		if (addedLinks == null) { return null; }
		addedLinks.TryGetValue(linkProperty, out var items);
		return items;
	}

	/// <summary>
	/// Gets old link items for a property.
	/// </summary>
	public IList<CachedLinkItem> GetRemovedLinks(string linkProperty)
	{
		if (removedLinks == null) { return null; }
		removedLinks.TryGetValue(linkProperty, out var items);
		return items;
	}

	/// <summary>
	/// Formatted to string as sum of added and removed links.
	/// </summary>
	public override string ToString()
	{
		// These count properties with link changes, not individual link items.
		var addedCount = addedLinks == null ? 0 : addedLinks.Count;
		var removedCount = removedLinks == null ? 0 : removedLinks.Count;

		return $"Original: {OriginalId} Stored: {LastStateId} Added: {addedCount} Removed: {removedCount}";
	}

	private static void AddLink(IDictionary<string, List<CachedLinkItem>> collection, string linkProperty, CachedLinkItem linkItem)
	{
		// Creates the per-property list on first use.
		if (!collection.TryGetValue(linkProperty, out var items))
		{
			items = new();
			collection[linkProperty] = items;
		}
		AddLink(items, linkItem);
	}

	private static void AddLinks(IDictionary<string, List<CachedLinkItem>> collection, string linkProperty, IEnumerable<CachedLinkItem> linkItems)
	{
		if (!collection.TryGetValue(linkProperty, out var items))
		{
			items = new();
			collection[linkProperty] = items;
		}
		foreach (var item in linkItems)
		{
			AddLink(items, item);
		}
	}

	private static void AddLink(List<CachedLinkItem> items, CachedLinkItem linkItem)
	{
		// Duplicates are detected by original id plus object type, using a linear scan per insert,
		// so a batch of n items costs O(n²).
		if (!items.Any(i => i.OriginalId == linkItem.OriginalId &&
			i.ObjectType == linkItem.ObjectType))
		{
			items.Add(linkItem);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;

using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;

using Microsoft.OData.Edm;

using static MoreLinq.Extensions.ForEachExtension;

namespace Cyverex.ServiceManager.Backup.Cache;

/// <summary>
/// Keeps references to rehydrated objects.
/// </summary>
public class EntitySetState
{
	/// <summary>
	/// Guards the entity map and the processed, delta and cached link-name sets. All public members
	/// except ResetCookie take it.
	/// </summary>
	private readonly object locker = new();
	private readonly Dictionary<string, EntityState> entities = new();
	/// <summary>
	/// All name sets compare case-insensitively, so "Members" and "members" count as the same
	/// property.
	/// </summary>
	private readonly HashSet<string> processedLinks = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> deltaLinks = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> cachedLinkPropNames = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> lastCollectedProps = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> lastCollectedLinks = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> cachedTypes = new();
	private readonly Links links = new();
	private string[] selectedProps;

	/// <summary>
	/// Creates the state for a partition.
	/// </summary>
	public EntitySetState(ISchema schema, partition partition, string entityType, SnapshotState snapshot, checkpoint checkPoint,
		CheckpointProps checkpointProps, bool changeTracking, EntitySetState mainState = null)
	{
		// An explicit entity type wins over the partition's own type.
		Type = entityType ?? partition.entityType;
		Partition = partition;
		var edmType = schema.GetEntityType(Type);
		// The hierarchy includes the type itself, so it is filtered out and only strict subtypes
		// remain.
		DerivedTypes = schema.GetTypeHierarchy(edmType, true)
			.Where(a => a != edmType)
			.Select(a => a.FullTypeName()).ToHashSet(StringComparer.OrdinalIgnoreCase); // finding all derived types.
		IsActiveDirectory = edmType.IsOrInheritsFrom(schema.GetEntityType("microsoft.ad.directoryObject"));
		SnapshotState = snapshot;
		CheckPoint = checkPoint;
		SyncCookie = CheckPoint.lastSnapshotState;
		// Full sync runs when change tracking is off or there is no saved cookie to resume from.
		FullSync = !changeTracking || SyncCookie == null;
		// First run means the checkpoint has neither a completion time nor a previous snapshot
		// time.
		FirstRun = (!CheckPoint.lastCompletionDateTime.HasValue) && (!CheckPoint.prevSnapshotDateTime.HasValue);
		ChangeTracking = changeTracking;
		if (mainState != null)
		{
			// A secondary state inherits the main state's reconciliation flag so the whole run
			// agrees on one mode.
			IsReconciliation = mainState.IsReconciliation;
		}
		else
		{
			// Reconciliation is a full sync forced on a tracked, previously run collection, e.g.
			// when the cookie was lost.
			IsReconciliation = ChangeTracking && FullSync && FirstRun == false;
		}
		// Without saved props the sets stay empty and IsCollectedProperty returns false for every
		// name.
		if (checkpointProps.Structured != null) { lastCollectedProps = checkpointProps.Structured.ToHashSet(StringComparer.OrdinalIgnoreCase); }
		if (checkpointProps.Links != null) { lastCollectedLinks = checkpointProps.Links.ToHashSet(StringComparer.OrdinalIgnoreCase); }
		// Each public instance owns exactly one auxiliary cache. The auxiliary cache itself has
		// AuxCache null, so the chain stops at one level.
		AuxCache = new EntitySetState(this);
	}

	/// <summary>
	/// The auxiliary state has no partition, checkpoint or system id. A null SystemId means it
	/// never forwards again in AllocateEntity.
	/// </summary>
	private EntitySetState(EntitySetState parent)
	{
		ChangeTracking = parent.ChangeTracking;
		FullSync = parent.FullSync;
		FirstRun = parent.FirstRun;
		// It shares the parent's type-name set instance, so interned type strings are common to
		// both.
		cachedTypes = parent.cachedTypes;
	}

	/// <summary>
	/// Was the property collected last time, either as structured or as link property.
	/// </summary>
	public bool IsCollectedProperty(string propName)
	{
		return lastCollectedProps.Contains(propName) || lastCollectedLinks.Contains(propName);
	}

	/// <summary>
	/// Collection of link properties that will be collected by command.
	/// </summary>
	public IEnumerable<string> LastCollectedLinks => lastCollectedLinks;

	/// <summary>
	/// Collection of all properties that will be collected by command.
	/// </summary>
	public IEnumerable<string> LastCollectedProps => lastCollectedProps;

	/// <summary>
	/// Properties to request from gateway.
	/// Structured props + link props.
	/// </summary>
	public string[] SelectedProps
	{
		get => selectedProps;
		set
		{
			selectedProps = value;
			// Any "*" entry marks everything as selected. A null array gives false.
			IsAllSelected = selectedProps?.Any(a => a.Is("*")) ?? false;
		}
	}

	/// <summary>
	/// Are all properties selected.
	/// </summary>
	public bool IsAllSelected { get; private set; }

	/// <summary>
	/// Are no properties selected, i.e. default selection is used.
	/// </summary>
	public bool IsDefaultSelected
	{
		get
		{
			// A null or empty selection counts as the default selection.
			var allIgnored = selectedProps is null || !selectedProps.Any();
			return allIgnored;
		}
	}

	/// <summary>
	/// Last state.
	/// </summary>
	public SnapshotState SnapshotState { get; }

	/// <summary>
	/// Checkpoint used for checkpointing.
	/// </summary>
	public checkpoint CheckPoint { get; }

	/// <summary>
	/// AD type group.
	/// </summary>
	public bool IsActiveDirectory { get; }

	/// <summary>
	/// Targeted partition id.
	/// </summary>
	public string PartitionId => Partition?.id;

	/// <summary>
	/// Targeted provider id.
	/// </summary>
	public string SystemId => CheckPoint?.managedSystemId;

	/// <summary>
	/// Gets a value indicating whether sync should be full sync.
	/// </summary>
	public bool FullSync { get; private set; }

	/// <summary>
	/// Are we performing a reconciliation cycle.
	/// </summary>
	public bool IsReconciliation { get; }

	/// <summary>
	/// Is this collection's first run.
	/// </summary>
	public bool FirstRun { get; }

	/// <summary>
	/// Do we do change tracking.
	/// </summary>
	public bool ChangeTracking { get; }

	/// <summary>
	/// Does the sync service use hashing to persist changes.
	/// </summary>
	public bool UseHashing { get; set; }

	/// <summary>
	/// Selection hash.
	/// </summary>
	public int SelectionHash { get; set; }

	/// <summary>
	/// Contains parent link items that were already allocated but may change as per linked part command passing.
	/// </summary>
	public EntitySetState AuxCache { get; }

	/// <summary>
	/// Returns a shallow copy of all entities.
	/// </summary>
	public IEnumerable<EntityState> EntityStates
	{
		get
		{
			lock (locker)
			{
				// Returns a snapshot array, so callers can enumerate it while other threads keep
				// allocating.
				return entities.Values.ToArray();
			}
		}
	}

	/// <summary>
	/// Delta cookie if delta is true.
	/// </summary>
	public string SyncCookie { get; private set; }


	/// <summary>
	/// Schema type name.
	/// </summary>
	public string Type { get; }

	/// <summary>
	/// List of derived types.
	/// </summary>
	public HashSet<string> DerivedTypes { get; }

	/// <summary>
	/// Any entity converted with this type set belongs to Office graph family.
	/// </summary>
	public bool IsOfficeType => !IsActiveDirectory;

	/// <summary>
	/// Partition.
	/// </summary>
	public partition Partition { get; }

	/// <summary>
	/// Offline storage path.
	/// </summary>
	public string[] StoragePath => new[] { "history", Partition.name };

	/// <summary>
	/// Total number of items.
	/// </summary>
	public int TotalCount
	{
		get
		{
			lock (locker)
			{
				return entities.Count;
			}
		}
	}

	/// <summary>
	/// Total number of created items.
	/// </summary>
	public int CreatedCount
	{
		get
		{
			lock (locker)
			{
				return entities.Values.Where(item => item.ChangeType == objectChangeType.created).Count();
			}
		}
	}

	/// <summary>
	/// Get list of links that were processed, i.e. added as collected link.
	/// </summary>
	public IEnumerable<string> ProcessedLinks
	{
		get
		{
			lock (locker)
			{
				return processedLinks.ToArray();
			}
		}
	}

	/// <summary>
	/// Find entity state.
	/// </summary>
	public EntityState GetEntityState(string originalId)
	{
		lock (locker)
		{
			if (string.IsNullOrEmpty(originalId)) { return null; }
			// Falls back to the auxiliary cache so objects from other managed systems are still
			// found by id.
			if (!entities.TryGetValue(originalId, out var entity) && AuxCache != null)
			{
				entity = AuxCache.GetEntityState(originalId);
			}
			return entity;
		}
	}

	/// <summary>
	/// Mark link property processed in this cache.
	/// </summary>
	public void MarkLinkProcessed(string property)
	{
		lock (locker)
		{
			processedLinks.Add(property);
		}
	}

	/// <summary>
	/// Persists the link and sync cookie
	/// </summary>
	public void ReportDeltaProcessed(string cookie, IEnumerable<string> links)
	{
		lock (locker)
		{
			SyncCookie = cookie;
			// The cookie is replaced, but delta link names accumulate across calls.
			deltaLinks.UnionWith(links);
		}
	}

	/// <summary>
	/// Resets the delta cookie.
	/// </summary>
	public void ResetCookie()
	{
		// This runs without the lock, and FullSync only ever moves to true here.
		SyncCookie = null;
		FullSync = true;
	}

	/// <summary>
	/// Returns latest time known for service snapshot.
	/// </summary>
	public DateTime GetLastSeenTime()
	{
		var last = CheckPoint;
		// Starts at now and takes the earliest of the three checkpoint times. With a previous
		// snapshot at 10:00 and a completion at 11:00, the result is 10:00.
		var lastSeen = DateTime.UtcNow;
		if (last is not null)
		{
			if (last.prevSnapshotDateTime.HasValue && last.prevSnapshotDateTime.Value < lastSeen) { lastSeen = last.prevSnapshotDateTime.Value; }
			if (last.lastCompletionDateTime.HasValue && last.lastCompletionDateTime.Value < lastSeen) { lastSeen = last.lastCompletionDateTime.Value; }
			if (last.lastSnapshotDateTime.HasValue && last.lastSnapshotDateTime.Value < lastSeen) { lastSeen = last.lastSnapshotDateTime.Value; }
		}

		return lastSeen;
	}

	/// <summary>
	/// Is link property contained in this state.
	/// </summary>
	public bool IsLinkProcessed(string property)
	{
		lock (locker)
		{
			return processedLinks.Contains(property);
		}
	}

	/// <summary>
	/// Is link property contained in this state.
	/// </summary>
	public bool IsDeltaLink(string property)
	{
		lock (locker)
		{
			return deltaLinks.Contains(property);
		}
	}

	/// <summary>
	/// Is link property contained in this state.
	/// </summary>
	public bool IsCachedLink(string property)
	{
		lock (locker)
		{
			return cachedLinkPropNames.Contains(property);
		}
	}

	/// <summary>
	/// Adds new object in cache for Created.
	/// </summary>
	public void AllocateCreated(GraphObject entity)
	{
		var item = AllocateEntity(entity);
		if (item is not null)
		{
			// Only a normal entry is promoted. An entry already marked created or updated keeps
			// its first classification.
			if (item.ChangeType == objectChangeType.none)
			{
				item.ChangeType = objectChangeType.created;
			}
		}
	}

	/// <summary>
	/// Adds new object in cache for Updated.
	/// </summary>
	public void AllocateChanged(GraphObject entity)
	{
		var item = AllocateEntity(entity);
		if (item is not null)
		{
			if (item.ChangeType == objectChangeType.none)
			{
				item.ChangeType = objectChangeType.modified;
			}
		}
	}

	/// <summary>
	/// Adds new object in cache for Unchanged.
	/// </summary>
	public void AllocateUnchanged(GraphObject entity)
	{
		AllocateEntity(entity);
	}

	private EntityState AllocateEntity(GraphObject entity)
	{
		var originalId = entity.GetOriginalId();
		var systemId = entity.GetManagedSystemId();
		// Any soft-delete, hard-delete, recycled or deleted flag marks the entity as deleted.
		var deleted = entity.IsDeletedTimeSet() || entity.IsHardDeleted() || entity.Get("isDeleted", false) || entity.Get("isRecycled", false);
		var typ = entity.GetObjectType();
		var id = entity.GetId();
		return AllocateEntity(originalId, id, typ, deleted, systemId);
	}

	/// <summary>
	/// Adds new object. If originalId is null it returns null.
	/// If item with the same original id is already in cache it just returns existing one.
	/// </summary>
	public EntityState AllocateEntity(string originalId, string lastStateId, string objectType, bool deleted,
		string entitySystemId)
	{
		if (originalId is null)
		{
			// Objects without an original id are not tracked. Callers treat null as "skip".
			return null; // skip on this one as in provider it should never happen for it to happen.
		}

		// An entity from another managed system goes to the auxiliary cache so it does not mix
		// with this partition's entries.
		if (SystemId != null && entitySystemId != null && !SystemId.IsIdEqual(entitySystemId)) // ensure that partition is for proper ms.
		{
			return AuxCache.AllocateEntity(originalId, lastStateId, objectType, deleted, entitySystemId);
		}

		lock (locker)
		{
			if (!entities.TryGetValue(originalId, out var s))
			{
				objectType = GetCachedObjectType(objectType);
				s = new EntityState(originalId, lastStateId, objectType, deleted);
				entities[originalId] = s;
			}
			else
			{
				// On re-allocation, the first non-null state id is kept.
				if (lastStateId != null && s.LastStateId is null)
				{
					s.LastStateId = lastStateId;
				}
				// Deletion is sticky. A later non-deleted sighting never clears it.
				if (deleted)
				{
					s.Deleted = deleted;
				}
			}

			return s;
		}
	}

	/// <summary>
	/// Adds new added/removed part.
	/// </summary>
	public void CacheLinkItem(GraphObject parent, GraphObject linkedItem, string property)
	{
		var removed = IsRemovedLink(linkedItem);
		// Removals are ignored on the first run, since there is no earlier state to remove from.
		if (removed && FirstRun) { return; }
		var item = AllocateEntity(parent);
		if (item is null) { return; }
		var linkMetadata = GetLinkMetadata(parent, property);
		lock (locker)
		{
			// Items are built under the lock because the shared links store is not otherwise
			// synchronized here.
			var newItem = links.GetItem(linkedItem,
				linkedItem.GetObjectType() ?? Type,
				linkedItem.GetManagedSystemId() ?? parent.GetManagedSystemId(),
				linkMetadata,
				removed);
			if (removed)
			{
				item.AddRemovedLink(GetCachedLinkPropertyName(property), newItem);
			}
			else
			{
				item.AddNewLink(GetCachedLinkPropertyName(property), newItem);
			}
		}
	}

	/// <summary>
	/// Adds new added/removed part.
	/// </summary>
	public void CacheLinkItems(GraphObject parent, IEnumerable<GraphObject> linkedItems, string property)
	{
		var item = AllocateEntity(parent);
		if (item is null) { return; }
		var parentSystemId = parent.GetManagedSystemId();
		var linkMetadata = GetLinkMetadata(parent, property);
		lock (locker)
		{
			// Interning happens under the lock because cachedLinkPropNames is a plain HashSet.
			property = GetCachedLinkPropertyName(property);
			// order is important for the joins!
			foreach (var proper in linkedItems.GroupBy(a => a.GetManagedSystemId() ?? parentSystemId))
			{
				foreach (var ot in proper.GroupBy(a => a.GetObjectType() ?? Type))
				{
					// A null list on the first run drops removed items while still counting them
					// out of the added list.
					var removedItems = FirstRun ? null : new List<GraphObject>();
					var added = new List<GraphObject>();
					ot.ForEach(a =>
					{
						if (IsRemovedLink(a))
						{
							removedItems?.Add(a);
						}
						else
						{
							added.Add(a);
						}
					});

					if (removedItems?.Any() == true)
					{
						var rem = links.GetItems(removedItems, ot.Key, proper.Key, linkMetadata, true);
						item.AddRemovedLinks(property, rem);
					}

					if (added?.Any() == true)
					{
						var ad = links.GetItems(added, ot.Key, proper.Key, linkMetadata, false);
						item.AddNewLinks(property, ad);
					}
				}
			}
		}
	}

	private IEnumerable<linkAttributeMetadata> GetLinkMetadata(GraphObject parent, string property)
	{
		// Per-link change metadata is only used for incremental runs. Full or first syncs get
		// null.
		if (!FirstRun && !FullSync)
		{
			var metadata = parent.GetAsGraphCollection<linkAttributeMetadata>("linkAttributeMetadata");
			if (metadata is null) { return null; }
			// Newest change first, so consumers that read the head see the latest entry for this
			// property.
			var linkMetaData = metadata.Where(a => a.name == property)
				.OrderByDescending(a => a.lastChangeTime)
				.ToArray();
			return linkMetaData;
		}

		return null;
	}

	/// <summary>
	/// Avoid creating copies while processing.
	/// </summary>
	private string GetCachedLinkPropertyName(string linkProperty)
	{
		// Returns the first stored instance of a name, ignoring case, so later callers share one
		// string.
		if (!cachedLinkPropNames.TryGetValue(linkProperty, out var s))
		{
			s = linkProperty;
			cachedLinkPropNames.Add(s);
		}
		return s;
	}

	/// <summary>
	/// Avoid creating copies while processing.
	/// </summary>
	private string GetCachedObjectType(string objectType)
	{
		if (objectType == null) { return Type; }
		// Unlike link names, type names match case-sensitively here.
		lock (cachedTypes)
		{
			if (cachedTypes.TryGetValue(objectType, out var s)) { return s; }
			cachedTypes.Add(objectType);
			return objectType;
		}
	}

	private bool IsRemovedLink(GraphObject linkedItem)
	{
		if (Backup.Extensions.GraphExtension.IsDeltaRemoved(linkedItem))
		{
			return true;
		}
		// The distinguished-name check applies only to directory objects. Other types rely on the
		// delta-removed marker alone.
		return IsActiveDirectory && linkedItem.IsDeletedDistinguishedName();
	}
}

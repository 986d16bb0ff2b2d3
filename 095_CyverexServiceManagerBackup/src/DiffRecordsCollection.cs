/*
 * Builds an in-memory list of diffRecord objects describing how entities in one container changed:
 * created, deleted, modified, or merged from a prepared record. Each record is stamped with the
 * container id and the entity's identity fields. Entity values are copied in except those whose
 * names are structural properties of the diffRecord type itself, so entity data cannot overwrite
 * the record's own fields. AddLinkChange turns link additions and removals into a GraphChange and
 * passes it to AddChanges, which reuses any record already holding the same original id, so
 * repeated calls for one entity build up a single record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Microsoft.OData.Edm;
using Microsoft.VisualStudio.Threading;

namespace Cyverex.ServiceManager.Backup
{
	class DiffRecordsCollection
	{
		/// <summary>
		/// Structural property names of diffRecord except deletedDateTime, so a deletedDateTime
		/// value on an entity is still copied; materialized once so later Contains checks do not
		/// re-query the schema.
		/// </summary>
		private readonly IEnumerable<string> excludedProps;
		private readonly IEdmEntityType entityType;
		private readonly ISchema schema;
		private readonly string containerId;
		private readonly IEntityAdapter entityAdapter;
		private readonly List<diffRecord> records = new List<diffRecord>();

		internal DiffRecordsCollection(string containerId, ISchema schema, IEdmEntityType entityType, IEntityAdapter entityAdapter)
		{
			this.containerId = containerId;
			this.entityType = entityType;
			this.schema = schema;
			this.entityAdapter = entityAdapter;
			this.excludedProps = schema
				.GetStructuralProps(this.schema.GetEntityType("cyverex.graph.diffRecord"))
				.Where(item => !item.Equals("deletedDateTime", StringComparison.OrdinalIgnoreCase))
				.ToArray();
		}

		internal IEnumerable<diffRecord> Items => this.records;

		internal void AddCreatedItem(GraphObject item)
		{
			var record = new diffRecord
			{
				changeType = objectChangeType.created,
				containerId = this.containerId,
				lastStateId = Guid.Empty.ToString("N"),
				managedSystemId = item.Get<string>(nameof(diffRecord.managedSystemId)),
				nestedType = item.GetObjectType(),
				systemEntity = true,
				originalId = item.GetOriginalId(),
				originalObjectPath = item.GetOriginalPath(),
				modifiedProperties = null,
				objectName = item.GetObjectName()
			};

			// Every entity property except the excluded names is copied onto the record under its
			// own key.
			foreach (var kv in item.Properties)
			{
				if(!this.excludedProps.Contains(kv.Key))
					record.Set(kv.Key, kv.Value);
			}

			this.records.Add(record);
		}

		internal void AddDeletedItem(GraphObject item)
		{
			// Unlike a created record, lastStateId here is the item's own id.
			var record = new diffRecord
			{
				changeType = objectChangeType.deleted,
				containerId = this.containerId,
				lastStateId = item.GetId(),
				managedSystemId = item.Get<string>(nameof(diffRecord.managedSystemId)),
				nestedType = item.GetObjectType(),
				systemEntity = true,
				originalId = item.GetOriginalId(),
				originalObjectPath = item.GetOriginalPath(),
				modifiedProperties = null,
				objectName = item.GetObjectName()
			};

			foreach (var kv in item.Properties)
			{
				if (!this.excludedProps.Contains(kv.Key))
					record.Set(kv.Key, kv.Value);
			}

			this.records.Add(record);
		}

		public void AddLinkChange(GraphObject entity, string linkProperty, IEnumerable<GraphObject> addedLinks, IEnumerable<GraphObject> removedLinks)
		{
			// If is missing or collection
			var nav = this.schema.GetNavigationProperty(this.entityType, linkProperty);
			// A navigation property the schema does not know is treated as multivalued, so its
			// links are written as arrays.
			var isMultivalued = nav?.Type.Definition.TypeKind == EdmTypeKind.Collection || nav == null;

			var change = new GraphChange
			{
				Property = linkProperty
			};


			if (addedLinks != null && addedLinks.Any())
			{
				// For a single-valued link only the first added link is converted; with two added
				// links on such a property the result is one link record, not an array.
				change.NewValues = !isMultivalued
					? (object)this.entityAdapter.CreateLinkRecord(addedLinks.First())
					: (object)addedLinks.Select(item => entityAdapter.CreateLinkRecord(item)).ToArray();
			}

			if (removedLinks != null && removedLinks.Any())
			{
				change.OldValues = !isMultivalued
					? (object)this.entityAdapter.CreateLinkRecord(removedLinks.First())
					: (object)removedLinks.Select(item => entityAdapter.CreateLinkRecord(item)).ToArray();
			}

			// AddChanges skips this change entirely if linkProperty is one of the excluded names.
			this.AddChanges(entity, new[] { change });
		}

		internal void AddChanges(GraphObject entity, IEnumerable<GraphChange> changes)
		{
			// Linear scan by original id; if a record from AddCreatedItem, AddDeletedItem or
			// AddMergedRecords matches, the changes are merged into it and its changeType is left
			// as it is.
			var record = this.records.FirstOrDefault(item => item.GetOriginalId() == entity.GetOriginalId());
			if (record == null)
			{
				record = new diffRecord
				{
					changeType = objectChangeType.modified,
					containerId = this.containerId,
					lastStateId = entity.GetId(),
					managedSystemId = entity.Get<string>(nameof(diffRecord.managedSystemId)),
					nestedType = entity.GetObjectType(),
					systemEntity = true,
					originalId = entity.GetOriginalId(),
					originalObjectPath = entity.GetOriginalPath(),
					objectName = entity.GetObjectName()
				};

				this.records.Add(record);
			}

			// Names already listed are kept, minus null or empty entries, and the set drops
			// duplicates: existing ["a", ""] plus a change to "b" gives {"a", "b"}.
			var existinModifiedProps = record.modifiedProperties?.Where(item => !string.IsNullOrEmpty(item)).ToHashSet();
			var modifiedProps = existinModifiedProps ?? new HashSet<string>();

			foreach (var change in changes)
			{
				if (this.excludedProps.Contains(change.Property))
					continue;

				// Values go under keys derived from the property name by HistoryRecordProps; a
				// later change to the same property replaces the earlier value under that key.
				if (change.NewValues != null)
					record.Set(HistoryRecordProps.MakeAdded(change.Property), change.NewValues);

				if (change.OldValues != null)
					record.Set(HistoryRecordProps.MakeRemoved(change.Property), change.OldValues);

				modifiedProps.Add(change.Property);
			}

			record.modifiedProperties = modifiedProps.ToArray();
		}

		internal void AddMergedRecords(GraphObject entity, GraphObject mergedRecords)
		{
			var record = new diffRecord
			{
				changeType = mergedRecords.Get<objectChangeType>("changeType", objectChangeType.modified),
				containerId = this.containerId,
				lastStateId = entity.GetId(),
				managedSystemId = entity.Get<string>(nameof(diffRecord.managedSystemId)),
				nestedType = entity.GetObjectType(),
				systemEntity = true,
				originalId = entity.GetOriginalId(),
				originalObjectPath = entity.GetOriginalPath(),
				objectName = entity.GetObjectName()
			};

			this.records.Add(record);

			var modifiedProps = new HashSet<string>();

			foreach (var prop in mergedRecords.Properties)
			{
				// Exclusion and modifiedProperties use only the part before the first "@", while
				// the full key is copied; a key "mail@x" is checked and listed as "mail".
				var rootPropName = prop.Key.Split("@").First();

				if (this.excludedProps.Contains(rootPropName))
					continue;

				record.Set(prop.Key, prop.Value);
				modifiedProps.Add(rootPropName);
			}

			record.modifiedProperties = modifiedProps.ToArray();
		}
	}
}

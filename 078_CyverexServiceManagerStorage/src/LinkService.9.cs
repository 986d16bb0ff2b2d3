/*
 * Manages link definitions, which are typed relations between a left and a right entity type, and
 * the link rows stored in link tables. Definitions are cached in the shared `definitions` list.
 * RegisterDefinitionsAsync fills and reconciles that list at startup, CreateDefinitionAsync
 * extends it on demand, and some reads and writes of it hold `locker`. Each link write or delete
 * runs under storageRetry, takes a maintenance lock keyed by table or id, and commits one
 * transaction at its end. An insert that hits a conflict counts as "not inserted", so callers get
 * back only the ids that actually changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.SQL;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Common.Extensions;
using Microsoft.CSharp.RuntimeBinder;
using Cyverex.ServiceManager.Storage.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Storage
{
	public partial class LinkService : ILinkService, IStorageInitializer
	{
		/// <summary>
		/// Loads the stored definitions into the cache, then upserts every definition the
		/// registered builders produce, matching on UniqueId. A match reuses the stored Id and is
		/// updated; anything else is inserted and keeps its generated Id. All writes share one
		/// transaction, and storageRetry retries the whole upsert as a unit.
		/// </summary>
		public async Task RegisterDefinitionsAsync()
		{
			definitions = await storageRetry.ExecuteAsync(() => LoadDefinitionsAsync());

			// SelectMany is deferred, so the builders' GetDefinitions calls run when the loop
			// below enumerates this sequence, once per retry attempt.
			var registration = linkDefBuiders.GetInstances().SelectMany(builder => builder.GetDefinitions());

			await storageRetry.ExecuteAsync(async () =>
			{
				using (await maintenanceLock.AccessStorageAsync(null))
				{
					using var scope = await commands.CreateTransactionScopeAsync((string)null);

					foreach (var item in registration)
					{
						// An external-endpoint definition with no right type gets "ExternalLinks"
						// as its right type before it is matched and stored.
						if(item.Flags.HasFlag(LinkFlags.ExternalEndpoint) && string.IsNullOrEmpty(item.RightType))
						{
							item.RightType = "ExternalLinks";
						}

						var def = definitions.FirstOrDefault(d => d.UniqueId == item.UniqueId);

						if (def != null)
						{
							// Copying the stored Id makes the update target the existing row,
							// because UpdateDefinitionAsync filters on Id.
							item.Id = def.Id;

							await UpdateDefinitionAsync(item, scope.Instance);

							definitions.Remove(item);
							definitions.Add(item);
						}
						else
						{
							definitions.Add(await InsertDefinitionAsync(item, scope.Instance));
						}
					}

					// Nothing is committed until every registered item has been inserted or
					// updated.
					scope.Instance.Commit();
				}
			});
		}

		/// <summary>
		/// Resolves the type id for a (left, relation, right) triple. It tries the direct
		/// definition first, then GetBackDefinition, and returns null when neither matches; if only
		/// a back definition matches, that definition's Id is returned.
		/// </summary>
		public long? GetDefinitionType(string leftType, string relation, string rightType)
		{
			var def = GetDefinition(leftType, relation, rightType);

			if (def != null)
			{
				return def.Id;
			}

			def = GetBackDefinition(leftType, relation, rightType);

			return def?.Id;
		}

		/// <summary>
		/// Keyed on the triple: if a definition with the same LeftType, Relation and RightType
		/// exists, its Id is returned without touching storage. Otherwise it creates the optional
		/// link table, inserts the definition in a transaction, and adds it to the cache under
		/// locker.
		/// </summary>
		public async Task<long> CreateDefinitionAsync(LinkDefinition definition)
		{
			var old = GetDefinition(definition.LeftType, definition.Relation, definition.RightType);

			if (old != null)
			{
				return old.Id;
			}

			await storageRetry.ExecuteAsync(async () =>
			{
				using var scope = await commands.CreateTransactionScopeAsync((string)null);

				if (definition.LinkTable != null)
				{
					await CreateLinkTableAsync(definition.LinkTable);
				}

				// Reassigned so that the object carrying the Id set by InsertDefinitionAsync is
				// the one cached and returned.
				definition = await InsertDefinitionAsync(definition, scope.Instance);

				scope.Instance.Commit();
			});

			lock (locker)
			{
				definitions.Add(definition);
			}

			return definition.Id;
		}

		/// <summary>
		/// Reports whether any record link of the given type references id on either side. Matching
		/// record-link definitions become references grouped by link table, and each table gets one
		/// COUNT query; the first non-zero count returns true. Example: definitions 5 and 7 sharing
		/// a table produce a single query filtering typeId 5 OR 7, and leftId or rightId equal to
		/// id.
		/// </summary>
		public async Task<bool> HasLinksAsync(string type, string id)
		{
			IList<Reference> refs;

			// The snapshot is taken under locker so the query loop works on a list that concurrent
			// additions cannot change.
			lock (locker)
			{
				refs = definitions.Where(item => item.IsRecordLink()).FilterAny(type).Select(BuildReference).ToList();
			}

			// With no matching definitions there is no table to query, so storage is not touched.
			if (!refs.Any())
			{
				return false;
			}

			return await storageRetry.ExecuteAsync(async () =>
			{
				using (await maintenanceLock.AccessStorageAsync(id))
				{
					foreach (var tableRefs in refs.GroupBy((item) => item.LinkTable))
					{
						var typeIdsFiter = $"({string.Join(" OR ", tableRefs.Select((item) => $"{LinkValueProps.TypeId}={item.Id}"))})";

						var filter = typeIdsFiter + " AND " + $"({LinkValueProps.LeftId}={keyConverter.ToFilterValue(id)} OR {LinkValueProps.RightId}={keyConverter.ToFilterValue(id)})";

						var query = new Query($"SELECT COUNT(*) FROM {tableRefs.Key} WHERE {filter}", tableRefs.Key);

						var count = await commands.CreateQueryRequest().QuerySingleAsync<int>(query);

						if (count > 0)
						{
							return true;
						}
					}

					return false;
				}
			});
		}

		/// <summary>
		/// A record link without a table falls back to defaultLinkTable, and that table is stored
		/// with the definition. The row is inserted into LinkDefinition with its Id requested as
		/// the generated field; the Id is written onto the passed object, which is logged and
		/// returned.
		/// </summary>
		private async Task<LinkDefinition> InsertDefinitionAsync(LinkDefinition definition, ITransactionScope scope)
		{
			if (definition.LinkTable == null && definition.IsRecordLink())
			{
				definition.LinkTable = defaultLinkTable;
			}

			var insertRequest = commands.CreateInsertRequest();

			insertRequest.AddParameter(LinkDefProps.Description, definition.Description);
			insertRequest.AddParameter(LinkDefProps.Flags, definition.Flags);
			insertRequest.AddParameter(LinkDefProps.LeftType, definition.LeftType);
			insertRequest.AddParameter(LinkDefProps.Relation, definition.Relation);
			insertRequest.AddParameter(LinkDefProps.RightType, definition.RightType);
			insertRequest.AddParameter(LinkDefProps.UniqueId, definition.UniqueId);
			insertRequest.AddParameter(LinkDefProps.BackLink, definition.BackLink);
			insertRequest.AddParameter(LinkDefProps.RightKey, definition.RightKey);
			insertRequest.AddParameter(LinkDefProps.LeftKey, definition.LeftKey);
			insertRequest.AddParameter(LinkDefProps.LinkTable, definition.LinkTable);

			return await storageRetry.ExecuteAsync(async () =>
			{
				var generatedFields = await insertRequest.ExecuteAsync("LinkDefinition", scope, false, new[] { LinkDefProps.Id });

				definition.Id = (long)generatedFields[LinkDefProps.Id];

				logger.Info($"Link definition created {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");

				return definition;
			});
		}

		/// <summary>
		/// Writes every definition column onto the row whose Id equals definition.Id, inside the
		/// caller's transaction. The link table falls back to defaultLinkTable both on the object
		/// and in the stored value.
		/// </summary>
		private async Task UpdateDefinitionAsync(LinkDefinition definition, ITransactionScope scope)
		{
			if (definition.LinkTable == null && IsLinkRecordDefinition(definition))
			{
				definition.LinkTable = defaultLinkTable;
			}

			var request = commands.CreateUpdateRequest();

			request.AddParameter(LinkDefProps.Description, definition.Description);
			request.AddParameter(LinkDefProps.Flags, definition.Flags);
			request.AddParameter(LinkDefProps.LeftType, definition.LeftType);
			request.AddParameter(LinkDefProps.Relation, definition.Relation);
			request.AddParameter(LinkDefProps.RightType, definition.RightType);
			request.AddParameter(LinkDefProps.UniqueId, definition.UniqueId);
			request.AddParameter(LinkDefProps.BackLink, definition.BackLink);
			request.AddParameter(LinkDefProps.RightKey, definition.RightKey);
			request.AddParameter(LinkDefProps.LeftKey, definition.LeftKey);
			request.AddParameter(LinkDefProps.LinkTable, definition.LinkTable ?? defaultLinkTable);

			await storageRetry.ExecuteAsync(async () =>
			{
				var cond = new SimpleCommandCondition { Key = LinkDefProps.Id, KeyValue = definition.Id.ToString() };
				await request.ExecuteAsync(new[] { cond }, "LinkDefinition", scope, null);

				logger.Info($"Link definition updated {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
			});
		}

		/// <summary>
		/// For each right id of the original request, inserts the reverse link with the back
		/// definition: the right id becomes the left side and the original left id the only right
		/// id. Returns the right ids for which a row was created.
		/// </summary>
		private async Task<IEnumerable<string>> CreateBackLinksAsync(LinkRequest backLinkRequest, LinkDefinition backLinkDef)
		{
			var updated = new List<string>();

			foreach (var rightId in backLinkRequest.RightIds)
			{
				var request = new LinkRequest()
				{
					LeftId = rightId,
					LeftType = backLinkDef.LeftType,
					RightType = backLinkDef.RightType,
					Relation = backLinkDef.Relation,
					RightIds = new[] { backLinkRequest.LeftId }
				};

				var created = await InsertLinksAsync(request, backLinkDef);

				if (created.Any())
				{
					updated.Add(rightId);
				}
			}

			return updated;
		}

		/// <summary>
		/// A non-record link needs no row, so every requested right id is returned as if stored. A
		/// single-valued definition given more than one right id throws NotSupportedException
		/// before any lock or retry.
		/// </summary>
		private async Task<IEnumerable<string>> InsertLinksAsync(LinkRequest linkRequest, LinkDefinition linkDef)
		{
			if (!linkDef.IsRecordLink())
			{
				return linkRequest.RightIds;
			}

			if (!linkDef.Flags.HasFlag(LinkFlags.OneToMany) && linkRequest.RightIds.Count() > 1)
			{
				logger.Error($"Several links for a single value property. {linkDef}");
				throw new NotSupportedException();
			}

			return await storageRetry.ExecuteAsync(() => InsertLinksRetriableAsync(linkRequest, linkDef));
		}

		/// <summary>
		/// Runs in one transaction under the link table's maintenance lock. Unless
		/// NoConsistencyCheck is set, a single-valued definition first deletes the left id's
		/// current link of this type, so the new value replaces it. Each right id is then inserted,
		/// and only those that produced a row are returned.
		/// </summary>
		private async Task<IEnumerable<string>> InsertLinksRetriableAsync(LinkRequest linkRequest, LinkDefinition linkDef)
		{
			var updated = new List<string>();

			using (await maintenanceLock.AccessStorageAsync(linkDef.LinkTable))
			{
				using var scope = await commands.CreateTransactionScopeAsync((string)null);

				var scopeInstance = scope.Instance;

				var ids = linkRequest.RightIds;
				// Guid.Parse throws FormatException for a left id that is not a GUID, before
				// anything is written.
				var leftId = Guid.Parse(linkRequest.LeftId);

				if (!linkRequest.NoConsistencyCheck)
				{
					if (!linkDef.Flags.HasFlag(LinkFlags.OneToMany))
					{
						if (ids.Count() > 1)
						{
							logger.Warn($"Attempting to link several items to a single-valued property. Left Id: {leftId} Right Ids: {String.Join(", ", ids)}");
							throw new NotSupportedException();
						}

						await CleanLinkAsync(leftId, linkDef.LinkTable, linkDef.Id, scopeInstance);
					}
				}

				foreach (var rightId in ids)
				{
					var inserted = await InsertLinkAsync(linkDef.LinkTable, leftId, Guid.Parse(rightId), linkDef.Id, scopeInstance);

					if (inserted)
					{
						updated.Add(rightId.ToString());
					}
				}

				scopeInstance.Commit();
			}

			return updated;
		}

		/// <summary>
		/// Optionally clears the existing links of each distinct (leftId, typeId) pair, then writes
		/// all rows with one copy request and commits once. Example: rows (A,1), (A,1), (A,2),
		/// (B,1) trigger three deletes, A/1, A/2 and B/1, before the four rows are copied.
		/// </summary>
		private async Task InsertBulkLinksRetriableAsync(IEnumerable<LinkIds> ids, string linkTable, bool cleanCurrentValues)
		{
			using (await maintenanceLock.AccessStorageAsync(linkTable))
			{
				using var scope = await commands.CreateTransactionScopeAsync((string)null);

				var scopeInstance = scope.Instance;

				if (cleanCurrentValues)
				{
					var leftIdGroups = ids.GroupBy(a => a.LeftId);

					foreach (var leftIdGroup in leftIdGroups)
					{
						var typeGroups = leftIdGroup.GroupBy(a => a.TypeId);

						foreach (var typeGroup in typeGroups)
						{
							await CleanLinkAsync(leftIdGroup.Key, linkTable, typeGroup.Key, scopeInstance);
						}
					}
				}

				var copyRequest = commands.CreateCopyRequest();

				foreach (var item in ids)
				{
					// Each row must be opened with AddRow before its three columns are set.
					copyRequest.AddRow();

					copyRequest.SetValue("leftId", item.LeftId);
					copyRequest.SetValue("rightId", item.RightId);
					copyRequest.SetValue("typeId", item.TypeId);
				}

				await copyRequest.ExecuteAsync(linkTable, scopeInstance);

				scopeInstance.Commit();
			}
		}

		/// <summary>
		/// Deletes every row in the link table for this left id and type id. The GUID is quoted in
		/// the condition value.
		/// </summary>
		private async Task CleanLinkAsync(Guid leftId, string linkTable, long typeId, ITransactionScope scope)
		{
			var deleteRequest = commands.CreateDeleteRequest();

			var conditions = new SimpleCommandCondition[]
			{
				new () { Key = LinkValueProps.LeftId, KeyValue = $"'{leftId}'" },
				new () { Key = LinkValueProps.TypeId, KeyValue = typeId.ToString() }
			};

			await deleteRequest.ExecuteAsync(conditions, linkTable, scope);
		}

		/// <summary>
		/// Returns true when the insert affected at least one row. An exception that
		/// errorTranslator maps to ConflictException yields false, so a duplicate link is reported
		/// as not inserted; any other exception is rethrown unchanged.
		/// </summary>
		private async Task<bool> InsertLinkAsync(string table, Guid leftId, Guid rightId, long typeId, ITransactionScope scope)
		{
			var insertRequest = commands.CreateInsertRequest();

			insertRequest.AddParameter(LinkValueProps.LeftId, leftId);
			insertRequest.AddParameter(LinkValueProps.RightId, rightId);
			insertRequest.AddParameter(LinkValueProps.TypeId, typeId);

			bool result;

			try
			{
				result = (await insertRequest.ExecuteNoQueryAsync(table, scope)) > 0;
			}
			catch (Exception ex)
			{
				var translated = errorTranslator.Translate(ex);
				if (translated is ConflictException)
				{
					result = false;
				}
				else
				{
					throw;
				}
			}

			return result;
		}

		/// <summary>
		/// With null or empty right ids, deletes every link of the left id for this definition and
		/// returns an empty list. Otherwise it deletes each (left, right, type) row separately and
		/// returns the right ids whose delete removed a row. All deletes share one transaction
		/// under the table's maintenance lock.
		/// </summary>
		private async Task<IEnumerable<string>> DeleteDirectLinkRetriableAsync(LinkRequest request, LinkDefinition definition)
		{
			var result = new List<string>();

			using (await maintenanceLock.AccessStorageAsync(definition.LinkTable))
			{
				using var scope = await commands.CreateTransactionScopeAsync((string)null);

				if (request.RightIds == null || !request.RightIds.Any())
				{
					var deleteRequest = commands.CreateDeleteRequest();

					var conds = new SimpleCommandCondition[]
					{
						new() { Key = LinkValueProps.LeftId, KeyValue = keyConverter.ToFilterValue(request.LeftId) },
						new() { Key = LinkValueProps.TypeId, KeyValue = definition.Id.ToString() }
					};

					await deleteRequest.ExecuteAsync(conds, definition.LinkTable, scope.Instance);
				}
				else
				{
					foreach (var rightId in request.RightIds)
					{
						var filterValue = keyConverter.ToFilterValue(rightId);

						var deleteRequest = commands.CreateDeleteRequest();

						var cond = new SimpleCommandCondition[]
						{
							new() { Key = LinkValueProps.LeftId, KeyValue = $"'{Guid.Parse(request.LeftId)}'" },
							new() { Key = LinkValueProps.RightId, KeyValue = filterValue },
							new() { Key = LinkValueProps.TypeId, KeyValue = definition.Id.ToString() }
						};

						var rows = await deleteRequest.ExecuteAsync(cond, definition.LinkTable, scope.Instance);
						if (rows > 0)
						{
							result.Add(rightId);
						}
					}
				}

				scope.Instance.Commit();
			}

			return result;
		}
	}
}

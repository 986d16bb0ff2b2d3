/*
 * Collects the records a retention run removes under one collection path and then deletes them
 * group by group, copying rows and link rows into an archive first when the action calls for it.
 * PrepareQueryAsync has GetTraversalCollectedItems build one shared CollectedItems node per
 * schema, linked through contained properties. TraverseEntiesAsync then queries entities, follows
 * expanded contained references and adds ids into those shared nodes. ExecuteQueryAsync picks an
 * archive strategy from the query action and passes each group to DeleteObjectsAsync.
 * DeleteObjectsAsync works in 1000-id chunks, each inside a table storage access and a
 * transaction, copying before deleting and committing last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts;
using Microsoft.OData.Edm;
using log4net;
using FilterOption = Cyverex.ServiceManager.Provider.Contracts.Query.FilterOption;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Storage.SQL;
using Microsoft.Extensions.Primitives;
using MoreLinq;
using ExpandOptionItem = Cyverex.ServiceManager.Provider.Contracts.Query.ExpandOptionItem;
using IDeleteRequest = Cyverex.ServiceManager.Storage.Contracts.SQL.IDeleteRequest;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using entitySchema = Cyverex.ServiceManager.Storage.Contracts.Schema.IEntitySchema;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage
{
	public class DatabaseRetentionService : IDatabaseRetentionService
	{
		private readonly IRequestService requestService;
		private readonly IEntitySchemaRegistry registry;
		private readonly IQueryFactory queryFactory;
		private readonly ILinkService linkService;
		private readonly Cyverex.ServiceManager.Schema.Contracts.ISchema edmSchema;
		private readonly ILog logger;
		private readonly IStorageErrorRetry errorRetry;
		private readonly IStorageAccessor maintenanceLock;
		private readonly IDatabaseCommands databaseCommands;
		private readonly IKeyConverter keyConverter;
		private readonly ILinkLookupService linkLookupService;
		private readonly IFactory<IArchiveStrategy> archiveStrategyFactory;
		private readonly IArchiveDatabaseService archiveService;
		private readonly IDatabaseMetadata databaseMetadata;

		public DatabaseRetentionService(IRequestService requestService,
			IEntitySchemaRegistry registry, IQueryFactory queryFactory, Cyverex.ServiceManager.Schema.Contracts.ISchema edmSchema,
			ILinkService linkService, IStorageErrorRetry errorRetry,
			IStorageAccessor maintenanceLock, IDatabaseCommands databaseCommands,
			ILinkLookupService linkLookupService, IKeyConverter keyConverter,
			IFactory<IArchiveStrategy> archiveStrategyFactory, IArchiveDatabaseService archiveService, IDatabaseMetadata databaseMetadata, ILog logger)
		{
			this.logger = logger;
			this.edmSchema = edmSchema;
			this.registry = registry;
			this.requestService = requestService;
			this.queryFactory = queryFactory;
			this.linkService = linkService;
			this.errorRetry = errorRetry;
			this.maintenanceLock = maintenanceLock;
			this.databaseCommands = databaseCommands;
			this.keyConverter = keyConverter;
			this.linkLookupService = linkLookupService;
			this.archiveStrategyFactory = archiveStrategyFactory;
			this.archiveService = archiveService;
			this.databaseMetadata = databaseMetadata;
		}


		/// <summary>
		/// Builds the options for the top-level search: Top is always int.MaxValue, and Skip,
		/// Filter and Order are added only when given. A skipCount of 0, or an empty filter or
		/// orderProperty, adds nothing.
		/// </summary>
		public async Task<RetentionQuery> PrepareQueryAsync(string path, int skipCount, string filter, string orderProperty, CancellationToken cancellationToken)
		{
			var parsedPath = queryFactory.CreatePath(path);
			var schema = registry.GetSchema(parsedPath);

			var queryOptions = new List<QueryOption>() { new TopOption(int.MaxValue) };

			if (skipCount != 0)
			{
				queryOptions.Add(new SkipOption(skipCount));
			}

			if (!string.IsNullOrEmpty(filter))
			{
				queryOptions.Add(new FilterOption(filter));
			}

			if (!string.IsNullOrEmpty(orderProperty))
			{
				queryOptions.Add(new OrderOption(orderProperty, false));
			}

			// Shared map from schema to its collected node. The traversal adds ids into the values
			// in place, so this dictionary holds all results once the await returns.
			var typeGroup = new Dictionary<entitySchema, CollectedItems>();
			var mainCollectionType = GetTraversalCollectedItems(typeGroup, schema);
			await TraverseEntiesAsync(path, queryOptions, mainCollectionType, cancellationToken);

			// OrderBy on a bool puts false first, so the main collection's group comes first.
			// OrderBy is stable, so the other groups keep the dictionary's order. Groups that
			// gathered no ids are dropped.
			return new RetentionQuery()
			{
				Items = typeGroup.OrderBy(a => a.Value != mainCollectionType)
					.Where(a => a.Value.Ids.Any())
					.Select(a => new RetentionQueryItem
					{
						ObjectType = a.Value.Schema.EntityTypeName,
						Table = a.Value.Schema.TableName,
						TableColumns = a.Value.Schema.GetShortColumnNames().ToArray(),
						Ids = a.Value.Ids.ToArray()
					}).ToArray()
			};
		}

		/// <summary>
		/// Looks up the first archive database whose databaseType is archive, which may be null.
		/// The groups are walked in reverse, so the main collection's group is deleted last, after
		/// the groups reached through its contained references.
		/// </summary>
		public async Task<RetentionResult> ExecuteQueryAsync(RetentionQuery query, CancellationToken cancellationToken)
		{
			var resultItems = new List<RetentionResultItem>();
			var activeArchive = await requestService.SearchFirstAsync<archiveDatabase>(GraphPath.ArchiveDatabases,
				new[] { "*" }, new[] { new FilterOption($"{nameof(archiveDatabase.databaseType)} eq '{archiveDatabaseType.archive}'") });

			foreach (var group in query.Items.Reverse())
			{
				// A new strategy is created for each group, and all groups use the same query
				// action and the same archive record.
				var archiveStrategy = CreateArchiveStrategy(query, activeArchive);
				resultItems.Add(await DeleteObjectsAsync(group, archiveStrategy, cancellationToken));
			}

			return new RetentionResult
			{
				Items = resultItems.ToArray()
			};
		}

		/// <summary>
		/// Throws when the archive's databaseVersion is older than the current schema version.
		/// Otherwise the strategy name depends on whether the archive database can be reached
		/// directly, giving "foreignServerCopy" or "sameServerCopy".
		/// </summary>
		private IArchiveStrategy CreateCopyArchiveStrategy(archiveDatabase archive)
		{
			//check is archive up to date
			if (archive != null && archive.databaseVersion < databaseMetadata.SchemaVersion)
			{
				throw new Exception(Errors.Archive_DefaultArchiveVersionOutdated);
			}

			if (!archiveService.CanAccessDatabaseDirectly(archive))
			{
				//use service copy
				return archiveStrategyFactory.CreateInstance("foreignServerCopy", archive);
			}

			//update SQL copy
			return archiveStrategyFactory.CreateInstance("sameServerCopy", archive);
		}

		/// <summary>
		/// moveToArchiveWhenAvailable without an active retention archive only deletes.
		/// alwaysMoveToArchive without one throws. Any other action deletes without copying.
		/// </summary>
		private IArchiveStrategy CreateArchiveStrategy(RetentionQuery query, archiveDatabase archive)
		{
			if (query.Action == retentionAction.moveToArchiveWhenAvailable)
			{
				if (archive == null)
				{
					return archiveStrategyFactory.CreateInstance("none");
				}
				
				return CreateCopyArchiveStrategy(archive);
			}
			if (query.Action == retentionAction.alwaysMoveToArchive)
			{
				if (archive == null)
				{
					throw new Exception(Errors.Archive_NoActiveArchive);
				}

				return CreateCopyArchiveStrategy(archive);
			}

			return archiveStrategyFactory.CreateInstance("none");
		}

		/// <summary>
		/// Ids are split into chunks of 1000, and each chunk runs through errorRetry as its own
		/// unit. Inside the chunk the rows are copied to the archive and deleted, the link rows are
		/// copied and deleted, and then the transaction commits. Copying happens before deleting in
		/// the same transaction scope.
		/// </summary>
		public async Task<RetentionResultItem> DeleteObjectsAsync(RetentionQueryItem retentionGroup, IArchiveStrategy archiveStrategy, CancellationToken cancellationToken)
		{
			logger.Info($"Retaining {retentionGroup.ObjectType} Count: {retentionGroup.Ids.Length}");
			var totalDeleted = 0L;
			var totalLinksDeleted = 0L;
			// collectionPath is null or empty when the object type has no entity paths. That case
			// uses the raw SQL delete command instead of the request service.
			var collectionPath = edmSchema.GetEntityPaths(edmSchema.GetEntityType(retentionGroup.ObjectType))?.FirstPath;
			var deleteOptions = new Dictionary<string, StringValues> { { "rawRequest", true.ToString() } };
			// For example, 2500 ids become chunks of 1000, 1000 and 500.
			foreach (var chunk in retentionGroup.Ids.Batch(1000))
			{
				await errorRetry.ExecuteAsync(async () =>
				{
					try
					{
						using (var timeWatcher = TimeWatcher.Create().Start())
						{
							// The ids are joined into a parenthesised list, for example "(a, b)",
							// and used as the KeyValue of an Equal condition on id.
							var ids = string.Join(", ", chunk.Select(r => keyConverter.ToFilterValue(r)));
							var retentionIdCondition = new SimpleCommandCondition() { Expression = ConditionExpression.Equal, Key = CommonProps.id, KeyValue = $"({ids})" };

							using (var storageAccess = await maintenanceLock.AccessStorageAsync(retentionGroup.Table))
							using (var scope = await databaseCommands.CreateTransactionScopeAsync())
							{
								// Copies only the ids that are not already in the archive target,
								// using the same transaction instance as the delete.
								await CopyWithoutDuplicates(archiveStrategy, retentionGroup.Table, chunk, scope.Instance);

								if (string.IsNullOrEmpty(collectionPath))
								{
									var cmd = databaseCommands.CreateDeleteRequest();
									var previousDeleted = totalDeleted;
									// Adds the row count returned by the delete command to the
									// running total.
									totalDeleted = previousDeleted + await cmd.ExecuteAsync(retentionIdCondition, retentionGroup.Table, scope.Instance);
								}
								else
								{
									//delete items assuming they will be cascaded
									await requestService.BatchDeleteAsync(collectionPath,
										chunk, ExecutionFlow.OnlySql, deleteOptions);

									// This path counts the chunk size, because the result of
									// BatchDeleteAsync is not read.
									totalDeleted += chunk.Count();
								}

								// Every id must parse as a Guid. new Guid throws FormatException
								// otherwise, which fails the chunk.
								var guids = chunk.Select(r => new Guid(r)).ToArray();
								var previousLinkDeleted = totalLinksDeleted;
								// The callback copies each link row set that matches the given
								// conditions into the archive and returns 0. Link rows are
								// therefore archived before DeleteAllLinksAsync removes them.
								await linkService.PerformLinksOperationAsync(retentionGroup.Table, guids, scope.Instance,
									async (conditions, table, scope) =>
								{
									await archiveStrategy.CopyAsync(table, conditions, scope);
									return 0;
								});
								totalLinksDeleted = previousLinkDeleted + await linkService.DeleteAllLinksAsync(retentionGroup.Table, guids, scope.Instance);

								// The commit is the last step, so the copies, the row delete and
								// the link delete for the chunk all share one transaction.
								scope.Instance.Commit();
							}

							logger.Debug($"Chunk retention completed. Time: {timeWatcher.Elapsed} Count: {chunk.Count()}");
						}
					}
					catch (Exception ex)
					{
						// Only retriable errors are logged here. Every exception is rethrown so
						// that errorRetry decides whether to run the chunk again.
						if (errorRetry.IsRetriable(ex))
						{
							logger.Info($"Retention batch failed: {ex.Message}");
						}
						throw;
					}
				});
			}
			logger.Info($"Retention completed for {retentionGroup.ObjectType} Count: {totalDeleted} Links deleted: {totalLinksDeleted}");

			// ArchivedCount is always reported as 0.
			return new RetentionResultItem
			{
				DeletedCount = totalDeleted,
				DeletedLinksCount = totalLinksDeleted,
				ArchivedCount = 0L,
				ObjectType = retentionGroup.ObjectType,
				Table = retentionGroup.Table
			};
		}

		/// <summary>
		/// Asks the strategy which ids already exist in the target table and copies only the rest.
		/// When every id is already there, no copy call is made.
		/// </summary>
		private async Task CopyWithoutDuplicates(IArchiveStrategy archive, string table, IEnumerable<string> ids, ITransactionScope scope)
		{
			var unprocessed = await SkipExistingEntries(ids, archive, table);

			//Copy data from source to target archive
			if (unprocessed.Any())
			{
				var escapedIds = string.Join(", ", unprocessed.Select(r => keyConverter.ToFilterValue(r)));
				var idCondition = new SimpleCommandCondition() { Expression = ConditionExpression.Equal, Key = CommonProps.id, KeyValue = $"({escapedIds})" };
				await archive.CopyAsync(table, new[] { idCondition }, scope);
			}
		}

		/// <summary>
		/// Ids are compared as Guids, so string differences in how a Guid is written do not matter.
		/// When none exist in the target, the original enumerable is returned as is.
		/// </summary>
		private async Task<IEnumerable<string>> SkipExistingEntries(IEnumerable<string> entries,
			IArchiveStrategy archiveStrategy, string tableName)
		{
			//skip items that already moved
			var escapedIds = string.Join(", ", entries.Select(r => this.keyConverter.ToFilterValue(r)));
			var idCondition = new SimpleCommandCondition() { Expression = ConditionExpression.Equal, Key = CommonProps.id, KeyValue = $"({escapedIds})" };
			var existingTargetIds = new HashSet<Guid>(await archiveStrategy.GetTargetRecordIds(tableName, new[] { idCondition }));
			if (existingTargetIds.Any())
			{
				logger.Debug($"Some items are already in target archive. Count: {existingTargetIds.Count}");
				entries = entries.Where(x => !existingTargetIds.Contains(new Guid(x))).ToArray();
			}
			return entries;
		}

		/// <summary>
		/// Recursively builds the schema graph. Each schema is added to the dictionary before its
		/// references are followed, so a schema reached again, including through a cycle, returns
		/// its existing node instead of recursing. A null schema returns null.
		/// </summary>
		private CollectedItems GetTraversalCollectedItems(Dictionary<entitySchema, CollectedItems> types, entitySchema schema)
		{
			if (schema == null) return null;

			CollectedItems type;
			types.TryGetValue(schema, out type);
			if (type != null) return type;

			type = new CollectedItems() { Schema = schema };
			types.TryAdd(schema, type);

			if (schema.ContainedProperties == null || !schema.ContainedProperties.Any()) return type;

			foreach (var containedProperty in schema.ContainedProperties)
			{
				// Skips a contained property whose name and parent type match an item already
				// added to this node.
				if (type.ContainedItems.Any(a => a.PropertyName == containedProperty.Name && a.ParentType == containedProperty.ParentType))
				{
					continue;
				}

				//get property references
				var references = linkService.GetReferences(schema.TableName, containedProperty.Name);

				if (!references.Any()) continue;

				var lnk = this.linkLookupService.GetLinkInfo(containedProperty.ParentType, containedProperty.Name);
				// A property is kept only when the link service reports references for it and the
				// link info marks it as Contained.
				if (lnk == null || !lnk.Contained)
				{
					continue;
				}

				var containedItem = new ContainedItem() { PropertyName = containedProperty.Name };

				// When the link is declared on a different type than this schema's entity type,
				// the item is marked Casted. It records the declaring type and every type in that
				// type's hierarchy, so that only matching entities are considered later.
				if (!string.Equals(lnk.DeclaringType, schema.EntityTypeName, StringComparison.OrdinalIgnoreCase))
				{
					containedItem.Casted = true;
					containedItem.ParentType = lnk.DeclaringType;
					containedItem.AffectedParentTypes = new HashSet<string>(
						edmSchema.GetTypeHierarchy(edmSchema.GetEntityType(lnk.DeclaringType), true).Select(a => a.FullTypeName()),
						StringComparer.OrdinalIgnoreCase);
				}

				type.ContainedItems.Add(containedItem);

				//Find out which schemas contains link
				foreach (var reference in references)
				{
					var rightSchema = registry.GetSchema(reference.RightType);
					if (rightSchema != null)
					{
						//try skip duplicates of same type
						if (containedItem.Refs.Any(a => a.Schema == rightSchema))
						{
							continue;
						}

						var paths = edmSchema.GetEntityPaths(rightSchema.MainEntityType);
						// Target schemas with no entity path are skipped, because they cannot be
						// queried later.
						if (!paths.Paths.Any()) continue;

						// The recursion may return a node created earlier, so several references
						// can share one CollectedItems.
						var items = GetTraversalCollectedItems(types, rightSchema);

						var itemRef = new ContainedItemRef()
						{
							Schema = rightSchema,
							HandledTypes = new HashSet<string>(rightSchema.HandledTypes.Select(a => a.FullTypeName()), StringComparer.OrdinalIgnoreCase),
							Path = paths.FirstPath,
							Items = items
						};
						containedItem.Refs.Add(itemRef);
					}
				}

			}

			return type;
		}

		/// <summary>
		/// Queries the entities at path, expands non-casted contained properties directly, and
		/// fills casted properties through separate queries on the derived type path. It then adds
		/// the entity ids to this node and follows each contained reference, either recursing into
		/// it or just recording its ids.
		/// </summary>
		private async Task TraverseEntiesAsync(string path, List<QueryOption> options, CollectedItems typeItems, CancellationToken cancellationToken)
		{
			var refOptions = new List<QueryOption>(options);

			//add contained filter
			var simpleContained = typeItems.ContainedItems?.Where(a => !a.Casted);
			if (simpleContained != null && simpleContained.Any())
			{
				refOptions.Add(new ExpandSelectedOption(simpleContained.Select(
						a => new ExpandOptionItem(a.PropertyName, new[] { "id", "objectType" })).ToArray()));
			}

			cancellationToken.ThrowIfCancellationRequested();
			IEnumerable<GraphObject> entities = Enumerable.Empty<GraphObject>();
			// A failed search is logged as a warning and treated as returning no entities, so this
			// branch adds nothing. Cancellation is checked both before and after the search.
			try
			{
				// objectType is requested only when casted items exist, because those entities are
				// later filtered by their object type.
				var castedFields = typeItems.ContainedItems?.Any(a => a.Casted) == true ? new string[] { "id", "objectType" } : new[] { "id" };
				entities = await requestService.SearchAllAsync(path, castedFields, refOptions);
			}
			catch (Exception ex)
			{
				logger.Warn($"Failed to retain {path}", ex);
			}
			cancellationToken.ThrowIfCancellationRequested();
			if (!entities.Any())
			{
				return;
			}

			// Casted properties are grouped by declaring type, and each declaring type gets its
			// own cast path and expand.
			if (typeItems.ContainedItems.Any(a => a.Casted))
			{
				//find out unique derived type relations
				var castedTables = typeItems.ContainedItems.Where(a => a.Casted).GroupBy(a => a.ParentType);
				foreach (var derivedType in castedTables)
				{
					//content type collection contains relations for other types that should be ignored for current relation
					var affectedTypes = new HashSet<string>(derivedType.SelectMany(a => a.AffectedParentTypes), StringComparer.OrdinalIgnoreCase);

					//collect ids for content relation property
					var entitiesDict = entities.Where(a => affectedTypes.Contains(a.GetObjectType())).ToDictionary(a => a.GetId(), a => a);
					if (entitiesDict.Any())
					{
						//copy options and replace expand for affected type only
						var castedOptions = new List<QueryOption>(options);
						var typCasted = typeItems.ContainedItems.Where(a => a.Casted && derivedType.Key == a.ParentType);
						castedOptions.Add(new ExpandSelectedOption(typCasted.Select(
							a => new ExpandOptionItem(a.PropertyName, new[] { "id", "objectType" }))
							.ToArray()));

						//remove query filter that were already processed
						var castedFilter = castedOptions.FirstOrDefault(a => a.Name == "$filter");
						if (castedFilter != null)
						{
							castedOptions.Remove(castedFilter);
						}

						var castedPath = GraphPath.Build(path, derivedType.Key);
						foreach (var chunk in entitiesDict.Keys.Batch(100))
						{
							// Each batch works on its own copy of the options list, so it adds
							// only its own filter option.
							var chunkOptions = new List<QueryOption>(castedOptions);
							// For example, the ids a and b give the filter "id eq 'a' or id eq
							// 'b'", with 100 ids per request.
							chunkOptions.Add(new FilterOption(String.Join(" or ", chunk.Select(a => $"id eq '{a}'"))));
							foreach (var castedItem in await requestService.SearchAllAsync(castedPath, new[] { "id" }, chunkOptions))
							{
								// Matches each result back to the original entity by id and copies
								// the expanded casted properties onto it.
								var entity = entities.FirstOrDefault(a => a.GetId() == castedItem.GetId());
								if (entity != null)
								{
									foreach (var typCastedItem in typCasted)
									{
										entity.Set(typCastedItem.PropertyName, castedItem.Get(typCastedItem.PropertyName));
									}
								}
							}
						}
					}
				}
			}

			//Collect all ids
			typeItems.Ids.UnionWith(entities.Select(a => a.GetId()));

			//proceed contained items
			foreach (var containedItem in typeItems.ContainedItems)
			{
				//collected ids for each related references
				var refCollectedIds = new Dictionary<ContainedItemRef, HashSet<string>>();
				foreach (var entity in entities)
				{
					//always check for casted items only
					if (containedItem.Casted && !containedItem.AffectedParentTypes.Contains(entity.GetObjectType())) continue;

					// The expanded value may be a single object or a collection. Any other value,
					// or a null value, is ignored.
					var id = entity.Get(containedItem.PropertyName);
					if (id == null) continue;

					//helper method 
					void UpdateRelationIds(GraphObject idValue)
					{
						// With several references, the target is chosen by object type. When no
						// reference matches, the id is dropped.
						var re = GetContainedItemRef(containedItem, idValue);
						if (re == null) {
							return;
                        }

						refCollectedIds.TryGetValue(re, out var val);
						if (val == null)
						{
							val = new HashSet<string>();
							refCollectedIds.TryAdd(re, val);
						}
						val.Add(idValue.GetId());
					}

					//Depends from property handle single or array id
					if (id is GraphObject idValue)
					{
						UpdateRelationIds(idValue);
					}
					else if (id is IEnumerable<GraphObject> valArray)
					{
						valArray.ForEach(a => UpdateRelationIds(a));
					}
				}

				foreach (var relatedType in refCollectedIds)
				{
					var nextType = relatedType.Key;
					// Targets that have their own contained items are queried again to follow the
					// next level down. Targets without contained items only receive the ids.
					if (nextType.Items.ContainedItems?.Any() == true)
					{
						//continue traverse
						foreach (var chunk in relatedType.Value.Batch(300))
						{
							var filter = string.Join(" or ", chunk.Select(a => $"id eq '{a}'"));
							var entityOptions = new List<QueryOption>();
							entityOptions.Add(new FilterOption(filter));
							await TraverseEntiesAsync(nextType.Path, entityOptions, nextType.Items, cancellationToken);
						}
					}
					else
					{
						nextType.Items.Ids.UnionWith(relatedType.Value);
					}
				}
			}
		}

		/// <summary>
		/// With exactly one reference, that reference is returned whatever the entity's type.
		/// Otherwise the entity's object type is matched case-insensitively against each
		/// reference's HandledTypes, and null is returned when the type is missing or matches
		/// nothing.
		/// </summary>
		private ContainedItemRef GetContainedItemRef(ContainedItem containedItem, GraphObject entity)
		{
			//get first reference item if only one reference exists
			if (containedItem.Refs.Count == 1)
			{
				return containedItem.Refs.FirstOrDefault();
			}

			//In case of other type get correct relation by handled type
			var objectType = entity.GetObjectType();
			if (objectType == null) return null;
			return containedItem.Refs.FirstOrDefault(r => r.HandledTypes.Contains(objectType));
		}

		/// <summary>
		/// One reachable target of a contained property: its schema, the type names it handles, its
		/// first entity path, and its shared collected node.
		/// </summary>
		internal class ContainedItemRef
		{
			internal entitySchema Schema;
			internal HashSet<string> HandledTypes;
			internal string Path;
			internal CollectedItems Items;
		}

		/// <summary>
		/// A contained property to follow. ParentType and AffectedParentTypes are set only when
		/// Casted is true.
		/// </summary>
		internal class ContainedItem
		{
			internal string PropertyName;
			internal bool Casted { get; set; }
			internal string ParentType { get; set; }
			internal List<ContainedItemRef> Refs = new List<ContainedItemRef>();
			internal HashSet<string> AffectedParentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The node for one schema in the traversal. It holds the ids collected for that schema and
		/// the contained properties to follow from it.
		/// </summary>
		internal class CollectedItems
		{
			internal bool Processed;
			internal entitySchema Schema;
			internal HashSet<string> Ids = new HashSet<string>();
			internal List<ContainedItem> ContainedItems = new List<ContainedItem>();
		}
	}
}

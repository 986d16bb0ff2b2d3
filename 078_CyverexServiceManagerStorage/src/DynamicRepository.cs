/*
 * Writes schema-described graph objects into SQL tables. Each schema property becomes a column,
 * and JSON-bound or unknown values are folded into one serialized blob column. CreateAsync and
 * UpdateAsync run their work inside the retry policy and the per-table storage access lock. They
 * then route to a per-row insert, a bulk copy insert or a keyed update, and each of these opens a
 * transaction scope and commits after its loop. Both the insert and update paths apply the same
 * property exclusion mask, then pass values through PrepareValue and TransformValue and finish
 * each row with ProcessBlob.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;

using log4net;

using Microsoft.OData.Edm;

using System.Collections.Concurrent;
using System.Data;
using System.Text.Json;

namespace Cyverex.ServiceManager.Storage
{
	public class DynamicRepository : IDynamicRepository
	{
		private readonly ILog logger;
		private readonly IDatabaseCommands requestFactory;
		private readonly IEntitySchemaRegistry registry;
		private readonly IKeyConverter keyConverter;
		private readonly IGraphSerializer serializer;
		/// <summary>
		/// Hands out a disposable per-table access handle; every write path holds it for the whole
		/// operation.
		/// </summary>
		private readonly IStorageAccessor maintenanceLock;
		private readonly IStorageErrorRetry errorRetry;
		private readonly ISequentialGuidGenerator guidGenerator;

		public DynamicRepository(
			IEntitySchemaRegistry registry,
			IDatabaseCommands requestFactory,
			IKeyConverter keyConverter,
			IGraphSerializer serializer,
			IStorageAccessor maintenanceLock,
			IStorageErrorRetry errorRetry,
			ISequentialGuidGenerator guidGenerator,
			log4net.ILog logger)
		{
			this.logger = logger;
			this.requestFactory = requestFactory;
			this.registry = registry;
			this.serializer = serializer;
			this.keyConverter = keyConverter;
			this.maintenanceLock = maintenanceLock;
			this.errorRetry = errorRetry;
			this.guidGenerator = guidGenerator;
		}

		/// <summary>
		/// Empty input returns an empty array without taking the lock or retrying. For example, one
		/// entity goes to CreateSingleAsync, which reports per-entity failures, while three
		/// entities go to CreateBulkAsync as one copy request.
		/// </summary>
		public async Task<IEnumerable<DynamicInsertResult>> CreateAsync(string tableName, IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> entities)
		{
			if (!entities.Any())
			{
				return Array.Empty<DynamicInsertResult>();
			}

			return await errorRetry.ExecuteAsync(
				async () =>
				{
					// The lock is taken inside the retried lambda, so each retry attempt acquires
					// and releases it anew.
					using (await maintenanceLock.AccessStorageAsync(tableName))
					{
						if (entities.Count() == 1)
						{
							return await CreateSingleAsync(tableName, entities);
						}
						else
						{
							return await CreateBulkAsync(tableName, entities);
						}
					}
				}
			);
		}

		public async Task UpdateAsync(string tableName, IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> entities)
		{
			if (!entities.Any())
			{
				return;
			}

			await errorRetry.ExecuteAsync(async () =>
			{
				using (await maintenanceLock.AccessStorageAsync(tableName))
				{
					await UpdateImplAsync(tableName, entities);
				}
			});
		}

		/// <summary>
		/// All rows go into a single copy request inside one transaction. Any execution failure is
		/// logged and rethrown before Commit, so no row is committed and no partial result is
		/// returned. The result ids are the GUIDs generated while the rows were built.
		/// </summary>
		private async Task<IEnumerable<DynamicInsertResult>> CreateBulkAsync(string tableName, IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> entities)
		{
			var result = new List<DynamicInsertResult>();
			if (!entities.Any())
			{
				return result;
			}

			IEntitySchema schema = registry.GetSchema(tableName);
			IReadOnlyDictionary<string, PropDefinition> entityProps = schema.GetProps();
			PropDefinition blobDef = schema.GetBlobProperty();
			PropDefinition keyPropDef = schema.GetEntityKeyProperty();

			using (var scope = await requestFactory.CreateTransactionScopeAsync())
			{
				var request = requestFactory.CreateCopyRequest();
				foreach (var item in entities)
				{
					// A row must be added before its values, because SetValue fills the current
					// row.
					request.AddRow();
					// forceDefaultValues is true here, so every absent non-generated value is
					// written from the schema default instead of being left to the database.
					Guid id = PrepareInsertRow(
						item,
						schema,
						blobDef,
						keyPropDef,
						entityProps,
						forceDefaultValues: true,
						(p, v) => request.SetValue(p, v));

					result.Add(new DynamicInsertResult() { Id = id.ToString(), Entity = item, Failure = null });
				}

				try
				{
					await request.ExecuteAsync(schema.TableName, scope.Instance);
				}
				catch (Exception ex)
				{
					logger.Warn("Failed to insert LKS entities " + schema.EntityTypeName, ex);
					throw;
				}

				scope.Instance.Commit();
			}

			return result;
		}

		/// <summary>
		/// Each entity gets its own insert request within one shared transaction. A failing entity
		/// is recorded with a null Id and its exception while the connection stays open. If the
		/// connection has closed, the exception is rethrown and nothing is committed.
		/// </summary>
		private async Task<IEnumerable<DynamicInsertResult>> CreateSingleAsync(string tableName, IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> entities)
		{
			var result = new List<DynamicInsertResult>();
			if (!entities.Any())
			{
				return result;
			}

			IEntitySchema schema = registry.GetSchema(tableName);
			IReadOnlyDictionary<string, PropDefinition> entityProps = schema.GetProps();
			PropDefinition blobDef = schema.GetBlobProperty();
			PropDefinition keyPropDef = schema.GetEntityKeyProperty();
			using (var scope = await requestFactory.CreateTransactionScopeAsync(null))
			{
				foreach (var graphItem in entities)
				{
					IInsertRequest request = requestFactory.CreateInsertRequest();
					Guid id = PrepareInsertRow(
						graphItem,
						schema,
						blobDef,
						keyPropDef,
						entityProps,
						forceDefaultValues: false,
						(p, v) => request.AddParameter(p, v));

					try
					{
						// The request is given the schema's trigger flag and the "id" column name
						// along with the table and transaction.
						await request.ExecuteAsync(schema.TableName, scope.Instance, schema.HasTriggers, ["id"]);

						result.Add(new DynamicInsertResult { Id = id.ToString(), Entity = graphItem, Failure = null });
					}
					catch (Exception ex)
					{
						logger.Warn($"Failed to insert entity {graphItem}", ex);
						if (!scope.Instance.IsOpen)
						{
							throw;
						}

						result.Add(new DynamicInsertResult { Id = null, Entity = graphItem, Failure = ex });
					}
				}

				scope.Instance.Commit();
			}

			return result;
		}

		/// <summary>
		/// Builds one insert row and returns the new key. Excluded property kinds are skipped.
		/// Present values are prepared, and absent ones come from a generator or a default, with
		/// nulls never passed on. Blob-bound values are gathered for ProcessBlob, and the key is
		/// added last with a fresh sequential GUID.
		/// </summary>
		private Guid PrepareInsertRow(
			Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject graphItem,
			IEntitySchema schema,
			PropDefinition blobDef,
			PropDefinition keyPropDef,
			IReadOnlyDictionary<string, PropDefinition> entityProps,
			bool forceDefaultValues,
			Action<PropDefinition, object?> addValueAction)
		{
			PropertyType excluded =
				  PropertyType.Key
				| PropertyType.JsonBlob
				| PropertyType.Complex
				| PropertyType.Enum;

			// The Type column is written only for polymorphic schemas.
			if (!schema.IsPolymorph)
			{
				excluded |= PropertyType.Type;
			}

			var blobProps = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
			foreach (var prop in entityProps)
			{
				PropertyType flags = prop.Value.Type;
				if ((flags & excluded) != 0)
				{
					continue;
				}

				object? value = graphItem.Get(prop.Key);
				if (value != null)
				{
					// These properties live in the JSON blob, not in their own column. Empty
					// arrays and all-null graph objects are dropped entirely.
					if (flags.HasFlag(PropertyType.SmsProperty) || flags.HasFlag(PropertyType.IdentityProperty))
					{
						if (!IsValidJsonValue(value))
						{
							continue;
						}

						blobProps[prop.Key] = value;
						continue;
					}

					value = PrepareValue(prop.Value, value);
				}
				else
				{
					if (flags.HasFlag(PropertyType.GeneratedAdd))
					{
						value = prop.Value.Generator!.GetValue();
					}
					else
					{
						// Example: on the single path with IsDefaultValueColumn true, the value
						// stays null and the column is omitted, so the database default applies.
						// The bulk path always writes DefaultValue.
						if (forceDefaultValues || !prop.Value.IsDefaultValueColumn)
						{
							value = prop.Value.DefaultValue;
						}
						else
						{
							value = null;
						}
					}
				}

				if (value != null)
				{
					addValueAction(prop.Value, value);
				}
			}

			ProcessBlob(graphItem, blobProps, blobDef, schema, entityProps, addValueAction);
			Guid id = guidGenerator.GetNext();

			addValueAction(keyPropDef, id);

			return id;
		}

		/// <summary>
		/// Updates each entity with its own request, matched on the key column, in one transaction.
		/// Unlike inserts, null values are still sent, so a property set to null clears its column.
		/// Properties never set take DefaultValue unless a DefaultValueFunction exists, in which
		/// case the column is left untouched.
		/// </summary>
		private async Task UpdateImplAsync(string tableName, IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject> entities)
		{
			IEntitySchema schema = registry.GetSchema(tableName);
			IReadOnlyDictionary<string, PropDefinition> entityProps = schema.GetProps();
			PropDefinition keyProperty = schema.GetEntityKeyProperty();
			// The blob column is found by its JsonBlob flag, while the insert path asks the schema
			// through GetBlobProperty.
			PropDefinition blobDef = entityProps.Values.FirstOrDefault(item => (item.Type.HasFlag(PropertyType.JsonBlob)));

			using (var scope = await requestFactory.CreateTransactionScopeAsync())
			{
				PropertyType excluded =
					  PropertyType.Key
					| PropertyType.JsonBlob
					| PropertyType.Complex
					| PropertyType.Enum;

				if (!schema.IsPolymorph)
				{
					excluded |= PropertyType.Type;
				}

				foreach (var graphItem in entities)
				{
					var blobProps = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
					var request = requestFactory.CreateUpdateRequest();
					foreach (var prop in entityProps)
					{
						PropertyType flags = prop.Value.Type;

						if ((flags & excluded) != 0)
						{
							continue;
						}

						object? value = graphItem.Get(prop.Key);
						// Blob-bound values that fail IsValidJsonValue are simply left out of the
						// rebuilt blob.
						if (flags.HasFlag(PropertyType.SmsProperty) || flags.HasFlag(PropertyType.IdentityProperty))
						{
							if (IsValidJsonValue(value))
							{
								blobProps[prop.Key] = value;
							}
						}
						else
						{
							if (value != null)
							{
								value = PrepareValue(prop.Value, value);
							}
							else
							{
								// Generated-on-update columns are refreshed only when the entity
								// gives no value.
								if (flags.HasFlag(PropertyType.GeneratedUpdate))
								{
									value = prop.Value.Generator!.GetValue();
								}
								else if (!graphItem.IsValueSet(prop.Key))
								{
									if (prop.Value.DefaultValueFunction != null)
									{
										continue;
									}

									value = prop.Value.DefaultValue;
								}
							}

							request.AddParameter(prop.Value, value);
						}
					}

					ProcessBlob(
						graphItem,
						blobProps,
						blobDef,
						schema,
						entityProps,
						(def, val) => request.AddParameter(def, val));

					// The row is matched by the entity's own key, converted to a filter value by
					// keyConverter.
					var condition = new SimpleCommandCondition
					{
						Key = keyProperty.FullColumn,
						KeyValue = keyConverter.ToFilterValue(graphItem.Get(keyProperty.Name))
					};

					await request.ExecuteAsync([condition], schema.TableName, scope.Instance);
				}

				scope.Instance.Commit();
			}
		}

		/// <summary>
		/// Without a blob column nothing is written, and any collected blob values are discarded.
		/// Graph properties the schema does not define but allows as JSON are merged in, and the
		/// blob is serialized only when it holds something. As a result, an update with no blob
		/// content leaves the stored blob unchanged.
		/// </summary>
		private void ProcessBlob(
			GraphObject graphItem,
			Dictionary<string, object?> jsonBlob,
			PropDefinition? blobDef,
			IEntitySchema schema,
			IReadOnlyDictionary<string, PropDefinition> entityProps,
			Action<PropDefinition, object?> addValueAction)
		{
			if (blobDef is null)
			{
				return;
			}

			var extraProps =
				graphItem.Properties
					.Where(item => !entityProps.ContainsKey(item.Key) && schema.CanBeJsonBased(item.Key) && IsValidJsonValue(item.Value));

			foreach (var item in extraProps)
			{
				jsonBlob[item.Key] = item.Value;
			}

			if (jsonBlob.Any())
			{
				// Polymorphic schemas record the object type inside the blob when one is known.
				if (schema.IsPolymorph)
				{
					string? type = graphItem.GetObjectType();
					if (!string.IsNullOrEmpty(type))
					{
						jsonBlob.Add("objectType", type);
					}
				}

				addValueAction(blobDef, serializer.Serialize(jsonBlob));
			}
		}

		/// <summary>
		/// Serializable collection or complex values that are empty become null, and all other
		/// serializable values pass through the property's Converter. Non-string values for textual
		/// text columns are turned into strings. The result then goes to TransformValue.
		/// </summary>
		private object? PrepareValue(PropDefinition propDef, object? propValue)
		{
			if (propValue != null && propDef != null)
			{
				if (propDef.Type.HasFlag(PropertyType.Serializable))
				{
					if (propDef.TypeKind == EdmTypeKind.Collection
						|| propDef.TypeKind == EdmTypeKind.Complex)
					{
						if (!IsValidJsonValue(propValue))
						{
							propValue = null;
						}
						else
						{
							propValue = propDef.Converter!.ToColumnValue(propValue);
						}
					}
					else
					{
						propValue = propDef.Converter!.ToColumnValue(propValue);
					}
				}

				if (propDef.Type.HasFlag(PropertyType.Textual))
				{
					if (propDef.IsTextColumn && propValue is not null and not string)
					{
						propValue = propValue.ToString();
					}
				}
			}

			return TransformValue(propDef, propValue);
		}

		/// <summary>
		/// Normalizes dates. A DateTimeOffset becomes its UTC DateTime, so a value at offset +02:00
		/// ends up two hours earlier. DateTime.MinValue becomes null, which drops the column on
		/// insert and writes null on update.
		/// </summary>
		private object? TransformValue(PropDefinition propDef, object? propValue)
		{
			if (propValue == null)
			{
				return propValue;
			}

			if (propValue is DateTimeOffset)
			{
				propValue = ((DateTimeOffset)propValue).UtcDateTime;
			}

			if (propValue is DateTime)
			{
				var date = (DateTime)propValue;
				if (date == DateTime.MinValue)
				{
					propValue = null;
				}
			}

			return propValue;
		}

		/// <summary>
		/// Returns false for null, a zero-length array, or a graph object whose entries are all
		/// null, and true otherwise. For example, a graph object with a = null and b = 5 is valid,
		/// since b is non-null.
		/// </summary>
		private bool IsValidJsonValue(object? value)
		{
			if (value == null)
			{
				return false;
			}

			if (value is Array && ((Array)value).Length == 0)
			{
				return false;
			}

			// A graph object counts as valid once any entry holds a value.
			if (value is Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject complexValue)
			{
				foreach (var item in complexValue)
				{
					if (item.Value != null)
					{
						return true;
					}
				}

				return false;
			}

			return true;
		}
	}
}

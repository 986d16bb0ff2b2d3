/*
 * Keeps an in-memory registry of entity schemas: one map from table name to schema, and per
 * namespace a map from EDM entity type to the schema that handles it. Registration gets a "table"
 * schema from the factory, initializes it and records it by table name and under its namespace for
 * each handled type. If a description is given, it is then written through the database schema.
 * Lookups by type try the requested namespace first and then the default empty-string namespace.
 * Types without a registration can get a generated "runtime" schema in the default namespace.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

using EnsureThat;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Schema;

public class EntitySchemaRegistry : IEntitySchemaRegistry
{
    private readonly IFactory<IEntitySchema> entitySchemaFactory;
    private readonly IFactory<IDatabaseSchema> databaseSchema;
    private readonly ILog logger;
    /// <summary>
    /// Namespace keys ignore case, while the table map below uses the default comparer and so is
    /// case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, EntityNamespace> namespaces;
    private readonly ISchema schema;
    private readonly ConcurrentDictionary<string, IEntitySchema> tables;

    public EntitySchemaRegistry(ISchema schema, IFactory<IDatabaseSchema> databaseSchema, ILog logger,
        IFactory<IEntitySchema> entitySchemaFactory)
    {
        this.logger = logger;
        this.schema = schema;
        this.databaseSchema = databaseSchema;
        this.entitySchemaFactory = entitySchemaFactory;

        tables = new ConcurrentDictionary<string, IEntitySchema>();
        namespaces = new ConcurrentDictionary<string, EntityNamespace>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies entries into a new registry built from the same services; the copied namespace
    /// entries are the same EntityNamespace objects as in the source. With defaultNameSpaceOnly,
    /// only the null-or-empty namespace and tables whose Namespace is null or empty are copied.
    /// </summary>
    private EntitySchemaRegistry(EntitySchemaRegistry source, bool defaultNameSpaceOnly) :
        this(source.schema, source.databaseSchema, source.logger, source.entitySchemaFactory)
    {
        foreach (var item in source.namespaces)
        {
            if (!defaultNameSpaceOnly || string.IsNullOrEmpty(item.Key))
            {
                namespaces.TryAdd(item.Key, item.Value);
            }
        }

        foreach (var item in source.tables)
        {
            if (!defaultNameSpaceOnly || string.IsNullOrEmpty(item.Value.Namespace))
            {
                tables.TryAdd(item.Key, item.Value);
            }
        }
    }

    public T[] GetEntities<T>() where T : IEntitySchema
    {
        return tables.Values.OfType<T>().ToArray();
    }

    public IEntitySchema RegisterEntity<T>(string tableName, string description = null)
    {
        var type = schema.GetEdmType(typeof(T)) as IEdmEntityType;
        // Blocks the caller until the async registration finishes; no namespace is passed and the
        // schema is not read-only.
        return AsyncHelper.Run(() => RegisterEntityAsync(tableName, type, null, false, description));
    }

    public Task<IEntitySchema> RegisterEntityAsync(string tableName, string typeName, string @namespace,
        string description = null)
    {
        var type = schema.GetEntityType(typeName);
        // An unknown type name yields a completed task holding null rather than an exception.
        return type == null
            ? Task.FromResult<IEntitySchema>(null)
            : RegisterEntityAsync(tableName, type, @namespace, false, description);
    }

    public IEntitySchemaRegistry Copy(bool defaultNameSpaceOnly)
    {
        return new EntitySchemaRegistry(this, defaultNameSpaceOnly);
    }

    public IEntitySchema GetSchema(string tableName)
    {
        tables.TryGetValue(tableName, out var result);
        return result;
    }

    public IEntitySchema GetSchema(IRequestPath path)
    {       
        var fl = path.FirstLiteral;
        // first try the first literal as namespace
        var result = GetSchema(path.EntityType, fl);
        // then the default namespace
        return result ?? GetSchema(path.EntityType, string.Empty);
    }

    public IEntitySchema GetRuntimeSchema(IEdmEntityType type)
    {
        const string space = "";
        // Runtime schemas always live in the default namespace, which is created here if nothing
        // was registered there yet.
        var ns = namespaces.GetOrAdd(space, new EntityNamespace(space));
        ns.RuntimeTypes.TryGetValue(type, out var result);
        // Fast path without the lock for types that already have a runtime schema.
        if (result != null)
        {
            return result;
        }

        // The lock keeps creation serialized so the count-based names stay distinct. The count is
        // read before the new entry is added, so the first runtime type becomes "rt0" and the
        // second "rt1".
        lock (ns.RuntimeTypes)
        {
            result = ns.RuntimeTypes.GetOrAdd(type, _ =>
            {
                var s = entitySchemaFactory.GetInstance("runtime");
                var tableName = $"rt{ns.RuntimeTypes.Count}";
                s.Inititalize(tableName, space, type, true);
                // Also indexed by table name so GetSchema(string) finds runtime schemas; an
                // existing table with that name is replaced.
                tables[tableName] = s;
                return s;
            });
        }

        return result;
    }

    public IEntitySchema GetSchema(IEdmEntityType type, string @namespace)
    {
        // A null namespace is treated as the default one.
        if (namespaces.TryGetValue(@namespace ?? string.Empty, out var ns) &&
            ns.Types.TryGetValue(type, out var result))
        {
            return result;
        }

        // Falls back to the default namespace only when a non-empty namespace was asked for and
        // missed.
        if (!string.IsNullOrEmpty(@namespace) && namespaces.TryGetValue(string.Empty, out ns) &&
            ns.Types.TryGetValue(type, out result))
        {
            return result;
        }

        return null;
    }

    private async Task<IEntitySchema> RegisterEntityAsync(string tableName, IEdmEntityType entityType, string space,
        bool readOnly, string description)
    {
        EnsureArg.IsNotNull(entityType);
        var entitySchema = entitySchemaFactory.GetInstance("table");
        entitySchema.Inititalize(tableName, space, entityType, readOnly);
        // The in-memory registration happens before the description is written, so a failing write
        // still leaves the entity registered.
        entitySchema = RegisterEntity(entitySchema);
        if (!string.IsNullOrEmpty(description))
        {
            await databaseSchema.GetInstance().SetTableDescriptionAsync(tableName, description);
        }

        return entitySchema;
    }

    private IEntitySchema RegisterEntity(IEntitySchema entitySchema)
    {
        // A later registration under the same table name replaces the earlier schema.
        tables[entitySchema.TableName] = entitySchema;
        var ns = namespaces.GetOrAdd(entitySchema.Namespace, n => new EntityNamespace(n));

        foreach (var t in entitySchema.HandledTypes)
        {
            // TryAdd followed by the indexer means the most recent registration wins for each
            // handled type.
            if (!ns.Types.TryAdd(t, entitySchema))
            {
                ns.Types[t] = entitySchema;
            }
        }

        return entitySchema;
    }

    [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
    private class EntityNamespace
    {
        internal EntityNamespace(string name)
        {
            Types = new ConcurrentDictionary<IEdmEntityType, IEntitySchema>();
            RuntimeTypes = new ConcurrentDictionary<IEdmEntityType, IEntitySchema>();
            Name = name;
        }

        internal ConcurrentDictionary<IEdmEntityType, IEntitySchema> Types { get; }

        internal ConcurrentDictionary<IEdmEntityType, IEntitySchema> RuntimeTypes { get; }

        internal string Name { get; }
    }
}

/*
 * Keeps schema elements in memory in seven thread-safe dictionaries, one per graph path, each
 * keyed by element id. GetCollection maps a path to its dictionary, and every bulk add, remove,
 * update and query goes through it. Before anything is stored, UpdateEntity fills in a missing
 * full name or id. Typed lookups by full name scan the structured-type dictionary, and path
 * queries hand a snapshot of the stored values to the query pipeline from the query factory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using MoreLinq;

namespace Cyverex.ServiceManager.Schema
{
    using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

    public partial class InMemorySchemaStorage : ISchemaStorage
    {
        private readonly ILog logger;
        private readonly IQueryFactory queryFactory;
        private readonly ConcurrentDictionary<string, GraphObject> structuredTypes = new();
        private readonly ConcurrentDictionary<string, GraphObject> structuredProps = new();
        private readonly ConcurrentDictionary<string, GraphObject> navProps = new();
        private readonly ConcurrentDictionary<string, GraphObject> enumTypes = new();
        private readonly ConcurrentDictionary<string, GraphObject> operations = new();
        private readonly ConcurrentDictionary<string, GraphObject> terms = new();
        private readonly ConcurrentDictionary<string, GraphObject> annotations = new();

        public InMemorySchemaStorage(IQueryFactory queryFactory, ILog logger)
        {
            this.logger = logger;
            this.queryFactory = queryFactory;
        }

        public Task<structuredType?> GetTypeAsync(string fullName)
        {
            // Linear scan over all stored types comparing the "fullName" property; the first match
            // wins and null comes back when none matches.
            GraphObject? result = structuredTypes.FirstOrDefault(a => a.Value.Get<string?>(nameof(fullName)) == fullName).Value;
            // Stored entries may be a more general GraphObject, so they are converted to
            // structuredType only when the cast fails.
            return Task.FromResult(result as structuredType ?? result?.ToDerivedType<structuredType>());
        }

        public Task<structuredType?> CreateTypeAsync(structuredType type)
        {
            type = (structuredType)UpdateEntity(type, typeof(structuredType));
            // The indexer overwrites any entry that already has the same id.
            structuredTypes[type.id] = type;

            return Task.FromResult(type);
        }

        public Task UpdateTypeAsync(structuredType type, string id)
        {
            // The id is set before UpdateEntity so that it keeps the caller's id instead of
            // generating a new GUID.
            type.id = id;
            type = (structuredType)UpdateEntity(type, typeof(structuredType));
            structuredTypes[id] = type;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the element itself when it has both a full name and an id; otherwise it works on
        /// a clone converted to the given type and returns that clone.
        /// </summary>
        private GraphObject UpdateEntity(GraphObject element, Type type)
        {
            string? fullName = element.Get<string?>(nameof(fullName));
            string? id = element.GetId();

            if ((fullName is not null) && (id is not null))
            {
                return element;
            }

            element = element.Clone()
                .ToDerivedType(type);

            if (fullName is null)
            {
                // The full name is built as namespace plus name, so namespace "Sales" and name
                // "Order" give "Sales.Order".
                element.Set(nameof(fullName), $"{element.Get("namespace")}.{element.GetName()}", false);
            }

            if (id is null)
            {
                element.SetId(Guid.NewGuid().ToString());
            }

            return element;
        }

        private ConcurrentDictionary<string, GraphObject> GetCollection(string path)
        {
            if (path == GraphPath.Types)
            {
                return structuredTypes;
            }

            if (path == GraphPath.StructuralProperties)
            {
                return structuredProps;
            }

            if (path == GraphPath.NavigationProperties)
            {
                return navProps;
            }

            if (path == GraphPath.EnumTypes)
            {
                return enumTypes;
            }

            if (path == GraphPath.Operations)
            {
                return operations;
            }

            if (path == GraphPath.Terms)
            {
                return terms;
            }

            if (path == GraphPath.Annotations)
            {
                return annotations;
            }

            // Any path other than the seven known ones throws here.
            throw new NotImplementedException();
        }

        public Task<List<T>> GetAllAsync<T>(string path, string? filter = null, string? orderProperty = null)
            where T : entity, new()
        {
            // A top of int.MaxValue is added so that the query is not cut short by a default page
            // size.
            List<QueryOption> queryOptions = new() { new TopOption(int.MaxValue) };

            if (!string.IsNullOrEmpty(filter))
            {
                queryOptions.Add(new FilterOption(filter!));
            }

            if (!string.IsNullOrEmpty(orderProperty))
            {
                queryOptions.Add(new OrderOption(orderProperty!, true));
            }

            ConcurrentDictionary<string, GraphObject> collection = GetCollection(path);

            // The values are copied to an array first, so the query runs over a snapshot, and
            // OfType silently drops elements that are not of type T.
            return Task.FromResult(queryFactory.CreateOptions(path, queryOptions)
                .ApplyToGraph(collection.Values.ToArray())
                .OfType<T>()
                .ToList());
        }

        public Task AddAsync(IEnumerable<GraphObject> added, string path)
        {
            if (added.Any())
            {
                // The type of the first element is applied to every element in the batch.
                Type type = added.First().GetType();
                ConcurrentDictionary<string, GraphObject> collection = GetCollection(path);

                foreach (GraphObject a in added)
                {
                    GraphObject updatedElement = UpdateEntity(a, type);
                    // TryAdd leaves an existing entry with the same id in place and ignores the
                    // new one.
                    collection.TryAdd(updatedElement.GetId(), updatedElement);
                }
            }

            return Task.CompletedTask;
        }

        public Task RemoveAsync(IEnumerable<GraphObject> removed, string path)
        {
            if (removed.Any())
            {
                ConcurrentDictionary<string, GraphObject> collection = GetCollection(path);

                // Ids that are not present are skipped without error.
                removed.ForEach(a => collection.TryRemove(a.GetId(), out _));
            }

            return Task.CompletedTask;
        }

        public Task UpdateAsync(IEnumerable<GraphObject> updated, string path)
        {
            if (updated.Any())
            {
                ConcurrentDictionary<string, GraphObject> collection = GetCollection(path);

                foreach (GraphObject u in updated)
                {
                    if (collection.TryGetValue(u.GetId(), out GraphObject? element))
                    {
                        // The merge changes the stored instance in place rather than replacing the
                        // entry.
                        element.Merge(u, true);
                    }
                    else
                    {
                        // Unknown ids are only logged and are never inserted.
                        logger.Warn($"No schema element {u}");
                    }
                }
            }

            return Task.CompletedTask;
        }
    }
}

/*
 * Describes one structured schema type for backup matching: it caches per-property type
 * information and derives two sets of key paths from schema annotations. Lookup keys feed
 * GetEntityHash, a numeric sum used to compare entities, while unique keys feed
 * GetEntityUniqueKey, a string joined with underscores. Both key sets are computed once in the
 * constructor by walking annotated properties. The walk descends into complex types, so a key path
 * can run through nested objects or collections of linked objects. Any key path that cannot be
 * resolved on a given entity makes the whole result null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup
{
    internal class GraphEntitySchema
    {
        /// <summary>
        /// A null type, annotation lookup or property map leaves both key lists empty, which is how
        /// Empty is built.
        /// </summary>
        internal GraphEntitySchema(IEdmStructuredType type, IAnnotationLookup annotationLookup,
            Dictionary<string, IEdmProperty> schemaProps)
        {
            this.schemaProps = schemaProps;
            Type = type;
            entityProps = new ConcurrentDictionary<string, GraphProperty>(StringComparer.OrdinalIgnoreCase);
            lookupKeys = CollectLookupKeys(annotationLookup, type, schemaProps?.Values, Array.Empty<string>());
            uniqueKeys = CollectUniqueKeys(annotationLookup, type, schemaProps?.Values, Array.Empty<string>());
        }

        internal IEdmStructuredType Type { get; }

        /// <summary>
        /// False for Empty and for any type whose annotations yield no unique key paths.
        /// </summary>
        internal bool HasKeys => uniqueKeys?.Any() == true;

        internal GraphProperty GetProperty(string name)
        {
            // Properties are cached case-insensitively by name; a name not in the schema still
            // gets an entry whose type reference is null. Under concurrent access the factory may
            // run more than once for the same name, but only one result is kept.
            return entityProps.GetOrAdd(name, propName => new GraphProperty(propName, GetPropertyType(propName)));
        }

        internal IEdmTypeReference GetPropertyType(string name)
        {
            if (schemaProps == null || !schemaProps.TryGetValue(name, out var typeRef))
            {
                return null;
            }

            return typeRef?.Type;
        }

        /// <summary>
        /// Each lookup key path contributes its own hash and the hashes are added: paths ["name"]
        /// and ["owner","id"] give hash(name) + hash(owner id). Returns null if there are no lookup
        /// keys or any path has no value.
        /// </summary>
        internal long? GetEntityHash(GraphObject entity)
        {
            if (!lookupKeys.Any())
            {
                return null;
            }

            long aggregatedHash = 0;
            foreach (var key in lookupKeys)
            {
                var keyHash = GetEntityKeyHash(entity, key);
                if (keyHash == null)
                {
                    return null;
                }

                aggregatedHash += keyHash.Value;
            }

            return aggregatedHash;
        }

        /// <summary>
        /// Values of the unique key paths are joined in key order with "_"; with "x" at ["name"]
        /// and "7" at ["owner","id"] the key is "x_7".
        /// </summary>
        internal string GetEntityUniqueKey(GraphObject entity)
        {
            if (!uniqueKeys.Any())
            {
                return null;
            }

            string aggregated = null;
            foreach (var key in uniqueKeys)
            {
                aggregated = AddUniqueKey(aggregated, entity, key);

                if (aggregated == null)
                {
                    return null;
                }
            }

            return aggregated;
        }

        private long? GetEntityKeyHash(GraphObject entity, IEnumerable<string> key)
        {
            if (entity == null || key != null && key.Count() == 0)
            {
                return null;
            }

            string propName = key.First();
            IEnumerable<string> tail = key.Skip(1);

            object item = entity.Get(propName);
            if (item == null)
            {
                return null;
            }

            // With more path segments left, the value must be a nested object or a collection of
            // them; any other value cannot continue the path and gives null.
            if (tail != null && tail.Any())
            {
                tail = tail.ToArray();

                if (item is GraphObject innerEntity)
                {
                    return GetEntityKeyHash(innerEntity, tail);
                }

                // For a collection, every element's hash is added, and a single element lacking
                // the value makes the whole result null.
                if (item is IEnumerable<GraphObject> reference)
                {
                    long aggregatedHash = 0;
                    foreach (var linked in reference)
                    {
                        var linkedHash = GetEntityKeyHash(linked, tail);
                        if (linkedHash == null)
                        {
                            return null;
                        }

                        aggregatedHash += linkedHash.Value;
                    }

                    return aggregatedHash;
                }

                return null;
            }

            // A list at the end of a path has no single value to hash, so it yields no key.
            if (item is System.Collections.IList)
            {
                return null;
            }

            return item.GetHashCode();
        }

        private string GetEntityUniqueKey(GraphObject entity, IEnumerable<string> key)
        {
            if (entity == null || key != null && key.Count() == 0)
            {
                return null;
            }

            string propName = key.First();
            IEnumerable<string> tail = key.Skip(1);

            object item = entity.Get(propName);
            if (item == null)
            {
                return null;
            }

            if (tail != null && tail.Any())
            {
                tail = tail.ToArray();

                if (item is GraphObject innerEntity)
                {
                    return GetEntityUniqueKey(innerEntity, tail);
                }

                // Collection elements contribute in enumeration order, so owners with ids 7 and 9
                // give "7_9".
                if (item is IEnumerable<GraphObject> reference)
                {
                    string aggregated = null;
                    foreach (var linked in reference)
                    {
                        aggregated = AddUniqueKey(aggregated, linked, tail);
                        if (aggregated == null)
                        {
                            return null;
                        }
                    }

                    return aggregated;
                }

                return null;
            }

            if (item is System.Collections.IList)
            {
                return null;
            }

            if (item == null)
            {
                return null;
            }

            return item.ToString();
        }

        /// <summary>
        /// Appends one path's value to the running key; a null from that path discards everything
        /// gathered so far and returns null.
        /// </summary>
        private string AddUniqueKey(string aggregated, GraphObject entity, IEnumerable<string> propPath)
        {
            var key = GetEntityUniqueKey(entity, propPath);
            if (key == null)
            {
                return null;
            }

            if (aggregated == null)
            {
                aggregated = key;
            }
            else
            {
                aggregated += "_" + key;
            }

            return aggregated;
        }

        private List<string[]> CollectLookupKeys(IAnnotationLookup annotationLookup,
            IEdmStructuredType keyType,
            IEnumerable<IEdmProperty> props,
            string[] baseKeyPath)
        {
            if (annotationLookup == null
                || props == null
                || !props.Any()
                || keyType == null)
            {
                return new List<string[]>();
            }

            return CollectAnnotatedProps((type, propName) => annotationLookup.IsLookupKey(type, propName)
                , keyType
                , props
                , baseKeyPath);
        }

        private List<string[]> CollectUniqueKeys(IAnnotationLookup annotationLookup,
            IEdmStructuredType keyType,
            IEnumerable<IEdmProperty> props,
            string[] baseKeyPath)
        {
            if (annotationLookup == null
                || props == null
                || !props.Any()
                || keyType == null)
            {
                return new List<string[]>();
            }

            return CollectAnnotatedProps((type, propName) => annotationLookup.IsKey(type, propName)
                , keyType
                , props
                , baseKeyPath);
        }

        private List<string[]> CollectAnnotatedProps(Func<IEdmStructuredType, string, bool> getAnnotationValue,
            IEdmStructuredType keyType,
            IEnumerable<IEdmProperty> props,
            string[] basePropPath)
        {
            string[] MakePath(string pathPart)
            {
                var path = basePropPath.ToList();
                path.Add(pathPart);
                return path.ToArray();
            }

            if (getAnnotationValue == null
                || props == null
                || !props.Any()
                || keyType == null)
            {
                return new List<string[]>();
            }

            // An entity type is identified by its id alone, so the path ends in "id" and no
            // annotations are read; for the schema's own type this makes the key list just ["id"].
            if (keyType is IEdmEntityType)
            {
                return new[] {MakePath("id")}.ToList();
            }

            var keys = new List<string[]>();
            foreach (var prop in props)
            {
                if (!getAnnotationValue(keyType, prop.Name))
                {
                    continue;
                }

                var currPath = MakePath(prop.Name);
                // A property whose type, or collection element type, is not structured becomes a
                // key path as it is; a complex one is expanded into paths beneath it, such as
                // ["address","city"].
                if (!(prop.Type.Definition.AsElementType() is IEdmStructuredType complexKeyType))
                {
                    keys.Add(currPath);
                }
                else
                {
                    var innerKeys = CollectAnnotatedProps(getAnnotationValue, complexKeyType, complexKeyType.StructuralProperties(), currPath);
                    // If an annotated complex property yields no inner keys, the type as a whole
                    // gets no keys rather than a partial set.
                    if (innerKeys != null && innerKeys.Count() == 0)
                    {
                        return new List<string[]>();
                    }

                    keys.AddRange(innerKeys);
                }
            }

            return keys;
        }

        /// <summary>
        /// Shared instance with no type, no properties and no keys.
        /// </summary>
        internal static GraphEntitySchema Empty = new GraphEntitySchema(null, null, null);
        internal List<string[]> lookupKeys = new List<string[]>();
        internal List<string[]> uniqueKeys = new List<string[]>();
        /// <summary>
        /// Schema properties by name; null for Empty, in which case GetPropertyType returns null
        /// for every name.
        /// </summary>
        internal Dictionary<string, IEdmProperty> schemaProps;
        /// <summary>
        /// Filled lazily by GetProperty.
        /// </summary>
        internal ConcurrentDictionary<string, GraphProperty> entityProps;
    }
}

/*
 * Removes confidential property values from graph objects returned to external callers, and from
 * update payloads sent by them, leaving a "name@confidential" marker in place of each removed
 * value. For each structured type, the confidential paths are found by walking the schema's
 * properties, descending into complex-typed properties, and checking each property's confidential
 * annotation. These paths are cached per type until ResetAsync clears them. On each request, a
 * predicate picks which cached paths apply, and ProcessConfidentialValue follows each chosen path
 * through nested objects and collections to replace the final value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Policy
{
    internal sealed class CensorPolicy : Contracts.Policy, ISchemaCache
    {
        private readonly ISchema schema;
        private readonly IAnnotationService annotationService;
        /// <summary>
        /// Cache of confidential paths per structured type, stored as arrays of
        /// ConfidentialProperty; GetInternalAttributes fills it on first use and ResetAsync empties
        /// it.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, IEnumerable<ConfidentialProperty>> attributes = new ConcurrentDictionary<IEdmStructuredType, IEnumerable<ConfidentialProperty>>();

        public CensorPolicy(ILog logger, ISchema schema, IAnnotationService annotationService) : base(logger, PolicyType.Builtin, BuiltinPolicyId.Censor)
        {
            this.schema = schema;
            this.annotationService = annotationService;
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            // A null Context counts as non-agent, because `?.IsAgent != true` is true for null.
            if (request.IsExternal && request.Context?.IsAgent != true)
            {
                // Get GraphItem results
                var entity = request.GetResponse().Item;

                if (entity != null)
                {
                    #region remove confidential attrs

                    // The top-level entity uses the overload that also takes the query attributes,
                    // so a first-level confidential property that is selected (or selected by
                    // default) gets a marker even when it has no value.
                    RemoveConfidentialAttrs(request.EntityType, entity, _ => IsPropToRemove(_, entity, request.Attributes));

                    // Iterate over attributes
                    foreach (var exp in request.Attributes.Expanded)
                    {
                        var value = entity.Get(exp);
                        // Null when the expanded name is not a declared property or its element
                        // type is not structured; RemoveConfidentialAttrs can still resolve the
                        // type from the nested object's objectType.
                        var propertyType = request.EntityType.FindProperty(exp)
                            ?.Type.Definition.AsElementType() as IEdmStructuredType;
                        // Only a single object or a collection of objects is masked; null and
                        // other values are skipped. Expanded objects use the two-argument
                        // predicate, so only paths that hold a value are replaced.
                        switch (value)
                        {
                            case GraphObject graph:
                                RemoveConfidentialAttrs(propertyType, graph, l => IsPropToRemove(l, graph));
                                break;
                            case IEnumerable<GraphObject> graphs:
                                graphs.ForEach(graph => { RemoveConfidentialAttrs(propertyType, graph, l => IsPropToRemove(l, graph)); });
                                break;
                        }
                    }

                    #endregion
                }
            }

            return Task.CompletedTask;
        }

        public override Task PostModifyAsync(ModifyRequest request)
        {
            // Unlike PostGetAsync, there is no agent check here; every external modify request is
            // masked.
            if (request.IsExternal)
            {
                #region remove provided value for confidential properties

                // "value" has to be removed in case "value@confidential" is provided
                if (request is UpdateEntityRequest update)
                {
                    // Property is already captured with value @confidential annotation that means its value zero
                    // client must be able to reset property value
                    // so in this case property value will be removed from graph object
                    var entity = update.UpdatedEntity;

                    if (entity != null)
                    {
                        // Only confidential paths that actually hold a value in the updated entity
                        // are replaced, so an unset property is not given a marker.
                        RemoveConfidentialAttrs(request.EntityType, entity, l => IsPropToRemove(l, entity));
                    }
                }

                #endregion
            }

            return base.PostModifyAsync(request);
        }

        public Task ResetAsync()
        {
            // The next request recomputes each type's paths from the schema and annotations.
            attributes.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Example: for a non-nested path ["secret"] that is selected, this returns true even when
        /// secret is unset, which yields an absent marker; otherwise the check falls back to
        /// whether a value is set.
        /// </summary>
        private static bool IsPropToRemove(ConfidentialProperty property, GraphObject entity, IQueryAttributes attrs)
        {
            if (!property.Nested && attrs.IsSelectedOrDefault(property.Path[0]))
            {
                return true;
            }

            return IsPropToRemove(property, entity);
        }

        private static bool IsPropToRemove(ConfidentialProperty property, GraphObject entity)
        {
            if (!property.Nested)
            {
                return entity.IsValueSet(property.Path[0]);
            }

            // Nested paths are checked by walking each segment.
            return IsValueSet(entity, property.Path);
        }

        /// <summary>
        /// Returns true when the final segment is set on any object reached; for a collection, any
        /// element is enough. Example: path [a, b] on {a:[{}, {b:1}]} is true through the second
        /// element.
        /// </summary>
        private static bool IsValueSet(GraphObject entity, IEnumerable<string> path)
        {
            // stop condition, no more nested properties
            if (path == null || !path.Any())
            {
                return false;
            }

            var current = path.First();

            // it is last property in path
            if (path.Count() == 1)
            {
                return entity.IsValueSet(current);
            }

            var value = entity.Get(current);

            if (value == null)
            {
                return false;
            }

            // Copied to an array once, so every element of a collection reuses the same remaining
            // path.
            var restPath = path.Skip(1).ToArray();

            switch (value)
            {
                case GraphObject graph:
                    return IsValueSet(graph, restPath);
                case IEnumerable<GraphObject> graphs:
                    return graphs.Any(l => IsValueSet(l, restPath));
            }

            return false;
        }

        private void RemoveConfidentialAttrs(IEdmStructuredType type, GraphObject entity, Func<ConfidentialProperty, bool> selected)
        {
            // Get actual entity / complex type
            var objectType = entity.Get<string>("objectType", null);
            // The entity's own objectType wins over the declared type, so a derived type is masked
            // with its own paths; when neither resolves, nothing is removed.
            var currentType = schema.GetStructuredType(objectType) ?? type;

            if (currentType == null)
            {
                return;
            }

            // Iterate attrs
            foreach (var internalAttr in GetInternalAttributes(currentType, entity.Get<string>("objectType", null)))
            {
                // Property is selected for projection
                if (selected(internalAttr))
                {
                    // savety first :)
                    ProcessConfidentialValue(entity, internalAttr.Path);
                }
            }
        }

        /// <summary>
        /// Walks the path segment by segment. A null intermediate value stops the walk, and a
        /// collection applies the remaining path to every element, so [a, b] on {a:[{b:1},{b:2}]}
        /// masks b in both elements.
        /// </summary>
        private void ProcessConfidentialValue(GraphObject entity, IEnumerable<string> path)
        {
            // stop condition, no more nested properties
            if (path == null || !path.Any())
            {
                return;
            }

            var current = path.First();

            // it is last property in path
            if (path.Count() == 1)
            {
                var value = entity.Get(current);
                // absent when the property was empty, present when it held something; example: path
                // [a, b] on {a:{b:5}} gives {a:{"b@confidential": present}}.
                entity.Set(current + "@confidential", value == null ? valuePresence.absent : valuePresence.present, false);
                // The marker is written before the value is removed, so the response keeps the
                // property name while losing its value.
                entity.Remove(current);
                return;
            }

            var nextValue = entity.Get(current);

            if (nextValue == null)
            {
                return;
            }

            var restPath = path.Skip(1).ToArray();

            switch (nextValue)
            {
                case GraphObject graph:
                    ProcessConfidentialValue(graph, restPath);
                    break;
                case IEnumerable<GraphObject> graphs:
                    graphs.ForEach(l => { ProcessConfidentialValue(l, restPath); });
                    break;
            }
        }

        private IEnumerable<ConfidentialProperty> GetInternalAttributes(IEdmStructuredType type, string objectType)
        {
            // Under concurrent first access, the factory may run more than once for the same type,
            // but only one result is stored and returned.
            return attributes.GetOrAdd(type, _ =>
            {
                // Get confidential props paths 
                var props = CollectConfidentialProps(type, Enumerable.Empty<string>());

                // no internal attributes
                if (props == null || !props.Any())
                {
                    return Enumerable.Empty<ConfidentialProperty>();
                }

                // Each path becomes a ConfidentialProperty, which marks paths longer than one
                // segment as nested.
                return props.Select(p => new ConfidentialProperty(p)).ToArray();
            });
        }

        /// <summary>
        /// Depth-first collection of paths. A confidential property ends its branch with the prefix
        /// plus its name, and a non-confidential complex-typed property is searched again with an
        /// extended prefix. Example: a type whose complex property address holds a confidential pin
        /// yields [["address", "pin"]]. Properties that are not complex are not descended into.
        /// </summary>
        private IEnumerable<List<string>> CollectConfidentialProps(IEdmStructuredType type, IEnumerable<string> path)
        {
            var result = new List<List<string>>();

            // Because getProperties returns declared properties from type it is supposed that already provided type has more specific structure
            // BUT annotations can be ignored in case we do not apply inheritance to structured types
            // For some reason OData DecoratedModel exapnd by design complex type with exact type 
            var properties = schema.GetProperties(type);

            // no internal attributes
            if (properties == null || !properties.Any())
            {
                return result;
            }

            // Iterate all properties
            foreach (var property in properties)
            {
                // First scenario, confidential property is a first level property need create Path with one item and stop
                if (IsConfidential(type, property.Name))
                {
                    // A new list copies the prefix, so sibling paths never share one list
                    // instance.
                    var propPath = new List<string>(path) {property.Name};
                    result.Add(propPath);
                }
                else if (property.Type?.Definition.AsElementType() is IEdmComplexType complexProp)
                {
                    var propPath = new List<string>(path) {property.Name};
                    var subResult = CollectConfidentialProps(complexProp, propPath);
                    if (subResult != null && subResult.Any())
                    {
                        result.AddRange(subResult);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A missing annotation, a missing term, or a null or false term value all count as not
        /// confidential.
        /// </summary>
        private bool IsConfidential(IEdmStructuredType type, string property)
        {
            var annotation = annotationService.GetPropertyAnnotation(type, property);

            // missed annotations, no confidential
            if (annotation == null)
            {
                return false;
            }

            // Is property confidential ? 
            return (annotation.Get<bool?>(Constants.ShortTerms.Confidential)) == true;
        }

        /// <summary>
        /// One confidential path from the structured type down to the property; Nested is true when
        /// the path has more than one segment.
        /// </summary>
        internal class ConfidentialProperty
        {
            internal ConfidentialProperty(List<string> path)
            {
                Path = path;
                Nested = path.Count > 1;
            }

            internal List<string> Path { get; set; }
            internal bool Nested { get; }
        }
    }
}

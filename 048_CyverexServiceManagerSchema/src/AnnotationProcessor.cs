/*
 * Rewrites graph objects according to schema annotations. Callers register filters and converters
 * under an annotation term, optionally with a scope, and Apply looks up the object's structured
 * type, reads its effective annotations and runs the actions whose keys match annotation entries.
 * Type-level filters can reject the whole object, and type-level converters then transform a copy.
 * Each property known to the schema is then filtered, converted and recursed into through its own
 * "Type/Property" annotation. The async overloads wrap the synchronous work.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Schema
{
    public class AnnotationProcessor : IAnnotationProcessor
    {
        private readonly ISchema edmSchema;
        private readonly IEffectiveAnnotationService annotationService;
        /// <summary>
        /// Keyed by term or "term/scope" and matched case-insensitively against annotation entry
        /// keys; each key holds a set, so one instance registered twice under the same key runs
        /// once.
        /// </summary>
        private readonly ConcurrentDictionary<string, HashSet<IGraphConverter>> converters = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, HashSet<IGraphFilter>> filters = new(StringComparer.OrdinalIgnoreCase);
        public AnnotationProcessor(ISchema schema, IEffectiveAnnotationService annotationService)
        {
            edmSchema = schema;
            this.annotationService = annotationService;
        }
        public GraphObject Apply(GraphObject item)
        {
            var objTypeName = item.GetObjectType();
            // Objects with no type name, or with a type the schema doesn't know, are returned as
            // given and no copy is made.
            if (string.IsNullOrEmpty(objTypeName))
            {
                return item;
            }
            var edmType = edmSchema.GetStructuredType(objTypeName);
            if (edmType == null)
            {
                return item;
            }
            var annotations = GetObjectTypeAnnotations(edmType);
            var annotation = annotations.GetTargetAnnotation(edmType.ToString());
            // Filters below test the original item while converters work on this copy, so an
            // object rejected by a type-level filter is returned exactly as given.
            GraphObject graphObj = new(item);
            if (annotation != null)
            {
                foreach (var (filter, value) in GetActions(filters, annotation))
                {
                    if (!filter.Predicate(item, value, string.Empty))
                    {
                        // One failing type-level filter skips all converters and all property
                        // processing.
                        return item;
                    }
                }
                foreach (var (converter, value) in GetActions(converters, annotation))
                {
                    graphObj = converter.Convert(graphObj, value, string.Empty);
                }
            }
            // ToArray snapshots the properties so removals and replacements inside the loop don't
            // disturb it; properties the schema doesn't know, or that carry no annotation, are
            // kept unchanged and are not recursed into.
            foreach (var prop in graphObj.Properties.ToArray())
            {
                var edmProp = edmSchema.GetProperty(edmType, prop.Key);
                if (edmProp != null)
                {
                    // For a type "NS.Item" and property "Name" this gives the target
                    // "NS.Item/Name".
                    var propTarget = $"{edmType}/{edmProp.Name}";
                    var propAnnotation = annotations.GetTargetAnnotation(propTarget);
                    if (propAnnotation != null)
                    {
                        foreach (var (filter, value) in GetActions(filters, propAnnotation))
                        {
                            // The first failing filter removes the property; the converters
                            // below still run for that key.
                            if (!filter.Predicate(graphObj, value, prop.Key))
                            {
                                graphObj.Remove(prop.Key);
                                break;
                            }
                        }
                        foreach (var (converter, value) in GetActions(converters, propAnnotation))
                        {
                            graphObj = converter.Convert(graphObj, value, prop.Key);
                        }
                        // Recursion uses the current value, so a nested object replaced by a
                        // converter above is the one processed, and a removed one is skipped.
                        var current = graphObj.Get(prop.Key);
                        if (current is GraphObject)
                        {
                            graphObj.Set(prop.Key, Apply(current as GraphObject), false);
                        }
                        if (current is GraphObject[])
                        {
                            // Only values that are GraphObject arrays are recursed into here;
                            // other collection types are left as they are.
                            graphObj.Set(prop.Key, Apply(current as IEnumerable<GraphObject>).ToArray(), false);
                        }
                    }
                }
            }
            return graphObj;
        }
        /// <summary>
        /// Runs synchronously and returns an already completed task.
        /// </summary>
        public Task<GraphObject> ApplyAsync(GraphObject input) => Task.FromResult(Apply(input));

        public Task<IEnumerable<GraphObject>> ApplyAsync(IEnumerable<GraphObject> input) => Task.FromResult(Apply(input));

        /// <summary>
        /// Lazy: each object is processed only when the result is enumerated, so the task from
        /// ApplyAsync completes before any object is processed.
        /// </summary>
        public IEnumerable<GraphObject> Apply(IEnumerable<GraphObject> input)
        {
            foreach (var i in input)
            {
                yield return Apply(i);
            }
        }
        /// <summary>
        /// Pairs each non-null registered action with the annotation entry itself, key included,
        /// following the order of the annotation's entries; actions under one key follow HashSet
        /// enumeration order, which need not match registration order.
        /// </summary>
        private static IEnumerable<(T action, object value)> GetActions<T>(IReadOnlyDictionary<string, HashSet<T>> registeredActions, Contracts.Models.Schema.effectiveAnnotation targetAnnotation)
        {
            foreach (var annotationValue in (GraphObject)targetAnnotation)
            {
                if (registeredActions.TryGetValue(annotationValue.Key, out var actions))
                {
                    foreach (var action in actions)
                    {
                        if (action != null)
                        {
                            yield return (action, annotationValue);
                        }
                    }
                }
            }
        }
        private IEnumerable<Contracts.Models.Schema.effectiveAnnotation> GetObjectTypeAnnotations(Microsoft.OData.Edm.IEdmStructuredType edmType)
        {
            return annotationService.GetAnnotations(edmType, Array.Empty<string>());
        }
        public void Register(IGraphConverter converter, string term, string scope = null)
        {
            Register(converters, converter, new[] { term, scope });
        }
        public void Register(IGraphFilter filter, string term, string scope = null)
        {
            Register(filters, filter, new[] { term, scope });
        }
        private static void Register<T>(IDictionary<string, HashSet<T>> dest, T value, params string[] args)
        {
            // With term "T" and a null scope the join gives "T/", which the trim turns into "T";
            // with scope "S" the key is "T/S".
            var key = string.Join("/", args).Trim('/');
            if (dest.TryGetValue(key, out var set))
            {
                set.Add(value);
            }
            else
            {
                // The first action under a key creates that key's set.
                dest.Add(key, [value]);
            }
        }
    }
}

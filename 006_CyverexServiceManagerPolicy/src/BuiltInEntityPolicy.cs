/*
 * Enforces built-in object rules on annotation responses after a request has executed.
 * PostExecuteAsync is the entry point. For effective-annotation requests it first merges in the
 * BuiltInEntity and BuiltInProperties terms through LoadMissingAnnotations. If the object is built
 * in, it adds DisableDeletion on the entity type target and ReadOnly on each listed property. For
 * action-annotation requests on built-in objects, it strips the toolbar position from delete
 * actions. IsBuiltInObject decides "built in" in two steps: a per-type check cached in
 * _builtInTypes across calls, then a per-object builtIn flag fetch.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using effectiveAnnotation = Cyverex.ServiceManager.Schema.Contracts.Models.Schema.effectiveAnnotation;

namespace Cyverex.ServiceManager.Policy
{
    /// <summary>
    /// Built in entity policy
    /// </summary>
    internal sealed class BuiltInEntityPolicy : Contracts.Policy
    {
        private readonly IEffectiveAnnotationService _annotationService;
        private readonly IRequestService _requestService;
        private readonly ISchema _schema;
        /// <summary>
        /// Maps an entity type's full name to whether its type annotation has BuiltInEntity set to
        /// true. Entries are never refreshed, so the first annotations seen for a type decide it
        /// for the life of this instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _builtInTypes = new();

        /// <summary>
        /// Registers with the base policy as a Builtin policy under the BuiltInEntity policy id.
        /// </summary>
        public BuiltInEntityPolicy(ILog logger, IEffectiveAnnotationService annotationService, IRequestService requestService, ISchema schema) : base(logger, PolicyType.Builtin, BuiltinPolicyId.BuiltInEntity)
        {
            _annotationService = annotationService;
            _requestService = requestService;
            _schema = schema;
        }

        /// <summary>
        /// Loads BuiltIn property
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private async Task<bool> LoadIsBuiltIn(IRequestPath path)
        {
            // Reads only the builtIn property of the object at the path, running pre-processing
            // only. A missing value yields false through the default passed to Get.
            var client = await _requestService.TryGetAsync<GraphObject>(path.ToString(true), new string[] { "builtIn" }, flow: ExecutionFlow.PreProcessingOnly);
            return client.Get<bool>("builtIn", false);
        }

        /// <summary>
        /// Determines whether the specific annotations represent a built-in type
        /// </summary>
        /// <param name="annotations"></param>
        /// <returns>
        ///  <c>true</c> if [is built in type] otherwise, <c>false</c>.
        /// </returns>
        private bool IsBuiltInType(AnnotationsAccessor annotations)
        {
            // GetOrAdd tolerates concurrent callers; its factory may run more than once per key,
            // but only one result is stored.
            return _builtInTypes.GetOrAdd(annotations.EntityType.FullTypeName(), (t) =>
            {
                var builtIn = annotations.Annotations.GetTargetAnnotation(t);
                if (builtIn == null)
                {
                    return false;
                }

                // The nullable comparison makes both an absent term and an explicit false count as
                // not built in.
                return builtIn.Get<bool?>(ShortTerms.BuiltInEntity) == true;
            });
        }

        /// <summary>
        /// Execution flow - PostExecute
        /// Disables deletion of built-in objects and marks their built-in properties (annotated with builtInProperties) read-only
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override async Task PostExecuteAsync(ActionRequest request)
        {
            if (request.IsAnnotationRequest())
            {
                // This is annotations request - need to merge in any schema annotations to ensure terms are enforced
                var annotations = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
                // The request path ends with the annotations segment, so dropping it gives the
                // path of the object being annotated.
                var path = request.Path.RemoveLastSegment();
                LoadMissingAnnotations(request);
                // Re-read after LoadMissingAnnotations, because that method may have replaced the
                // result with a longer list.
                annotations = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
                var accessor = new AnnotationsAccessor(annotations!, path.EntityType);
                var isBuiltIn = await IsBuiltInObject(accessor, path);
                if (!isBuiltIn)
                {
                    return;
                }

                // Entity has builtInEntity term
                var target = request.EntityType.FullTypeName();
                // The accessor's annotations are the response list itself, so a match found here
                // is the same instance the caller receives, and setting terms on it changes the
                // response.
                var entityTypeAnnotations = accessor.Annotations.GetTargetAnnotation(target);
                if (entityTypeAnnotations == null)
                {
                    // No entity type entry exists yet, so one is appended to a copy of the result.
                    // It is mutated afterwards, which still works because the list holds the
                    // reference.
                    entityTypeAnnotations = new effectiveAnnotation() { target = target };
                    var list = new List<effectiveAnnotation>((request.GetResponse().Result as IEnumerable<effectiveAnnotation>)!) { entityTypeAnnotations };
                    request.SetResult(list);
                }

                entityTypeAnnotations.Set(ShortTerms.DisableDeletion, true);
                // A freshly created entry has no BuiltInProperties, giving an empty set, so no
                // property becomes read-only in that case.
                var builtInProperties = new HashSet<string>(entityTypeAnnotations.Get<IEnumerable<string>>(ShortTerms.BuiltInProperties, null) ?? Enumerable.Empty<string>());

                foreach (var property in _schema.GetProperties(request.EntityType))
                {
                    if (builtInProperties.Contains(property.Name))
                    {
                        // Property targets use the form "<type full name>/<property name>", e.g.
                        // "Ns.Group/displayName".
                        var propAnnotations = accessor.Annotations.GetTargetAnnotation($"{target}/{property.Name}");
                        if (propAnnotations == null)
                        {
                            propAnnotations = new effectiveAnnotation() { target = $"{target}/{property.Name}" };
                            // Copies the current result each time, so entries appended earlier in
                            // this loop or above are kept. The accessor's list is not updated,
                            // however.
                            var list = new List<effectiveAnnotation>((request.GetResponse().Result as IEnumerable<effectiveAnnotation>)!) { propAnnotations };
                            request.SetResult(list);
                        }
                        propAnnotations.Set(ShortTerms.ReadOnly, true);
                    }
                }
            }
            else if (request.Action == "effectiveActionAnnotations")
            {
                // Here the response lists action annotations rather than property or type
                // annotations.
                var annotations = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
                if (annotations == null)
                {
                    return;
                }

                // Actions without an ActionType default to custom, so only explicitly typed delete
                // actions are selected.
                var deleteAnnotations = annotations.Where(x => x.Get(ShortTerms.ActionType, Schema.Contracts.Models.Schema.actionType.custom) == Schema.Contracts.Models.Schema.actionType.delete).ToList();
                if (deleteAnnotations.Count > 0)
                {
                    var path = request.Path.RemoveLastSegment();
                    // This accessor has no response list to draw on, so it loads the builtIn terms
                    // lazily from the annotation service.
                    var accessor = new AnnotationsAccessor(_annotationService, path.EntityType);
                    var isBuiltIn = await IsBuiltInObject(accessor, path);
                    if (!isBuiltIn)
                    {
                        return;
                    }

                    // Removing the toolbar position mutates the annotations already in the
                    // response; the delete actions themselves stay.
                    deleteAnnotations.ForEach(action => action.Remove(ShortTerms.ActionToolbarPosition));
                }
            }
        }

        /// <summary>
        /// Whenever the query doesn't return effectiveAnnotations for builtIn terms, load it separately
        /// </summary>
        private void LoadMissingAnnotations(ActionRequest request)
        {
            // A null terms parameter, or one that already asks for both builtIn terms, means
            // nothing is missing.
            var terms = request.GetCollectionParameter<string>("terms");
            if (terms == null || (terms.Contains(ShortTerms.BuiltInEntity) && terms.Contains(ShortTerms.BuiltInProperties)))
            {
                return;
            }

            // some effective annotations are missing
            var fetched = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
            // Fetches only the two builtIn terms, for the type of the annotated object rather than
            // the annotations segment.
            var builtInAnnotations = _annotationService.GetAnnotations(request.Path.RemoveLastSegment().EntityType!, new string[] { ShortTerms.BuiltInEntity, ShortTerms.BuiltInProperties });
            // Targets that already appear in the response get the builtIn terms merged into them.
            // Unseen targets are gathered and appended, so each target keeps one entry.
            var lookup = fetched.ToTargetLookup();
            var missing = new List<effectiveAnnotation>();
            foreach (var builtIn in builtInAnnotations)
            {
                if (lookup.TryGetValue(builtIn.target, out effectiveAnnotation? annotation))
                {
                    annotation.Merge(builtIn);
                }
                else
                {
                    missing.Add(builtIn);
                }
            }
            // add missing annotations to result
            if (missing.Count > 0)
            {
                // The result is replaced only when new targets were found; merges alone already
                // altered the existing entries.
                var list = new List<effectiveAnnotation>(fetched!);
                list.AddRange(missing);
                request.SetResult(list);
            }
        }

        /// <summary>
        /// Determines whether the specified path and accessors is a built in object.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="accessor">The accessor.</param>
        /// <returns>
        ///   <c>true</c> if the specified path and accessor is a built in object, otherwise <c>false</c>.
        /// </returns>
        private async Task<bool> IsBuiltInObject(AnnotationsAccessor accessor, IRequestPath path)
        {
            var isBuiltIn = IsBuiltInType(accessor);
            if (isBuiltIn)
            {
                // Multi-target paths skip the per-object fetch and count as built in whenever the
                // type is. Single-object paths also need the object's own builtIn flag to be true.
                isBuiltIn = path.IsMultiTarget || await LoadIsBuiltIn(path);
            }

            return isBuiltIn;
        }

        /// <summary>
        /// Supplies annotations for one entity type, either from a list given up front or, when
        /// built with a service, loaded on first read of Annotations and then kept.
        /// </summary>
        internal class AnnotationsAccessor
        {
            private readonly IAnnotationService? _annotationService;

            public AnnotationsAccessor(IAnnotationService annotationService, Microsoft.OData.Edm.IEdmEntityType entityType)
            {
                _annotationService = annotationService;
                EntityType = entityType;
            }

            public AnnotationsAccessor(IEnumerable<effectiveAnnotation> annotations, Microsoft.OData.Edm.IEdmEntityType entityType)
            {
                _annotations = annotations;
                EntityType = entityType;
            }

            public Microsoft.OData.Edm.IEdmEntityType EntityType { get; init; }

            private IEnumerable<effectiveAnnotation>? _annotations;

            public IEnumerable<effectiveAnnotation> Annotations
            {
                get
                {
                    if (_annotations == null)
                    {
                        _annotations = _annotationService!.GetAnnotations(EntityType!, new string[] { ShortTerms.BuiltInEntity, ShortTerms.BuiltInProperties });
                    }
                    return _annotations;
                }

                set
                {
                    _annotations = value;
                }
            }
        }
    }
}

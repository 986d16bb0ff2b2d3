/*
 * Marks attributes as read-only in the effective-annotation results of annotation requests, after
 * the request has run. HandleReadonlyAnnotationAsync uses the requested terms to decide whether to
 * act at all and whether to fetch a fuller annotation set. IsReadOnlyType decides for the whole
 * entity type and IsReadonlyTarget for each target. The type-level answers from the annotation
 * service are cached in readonlyTypes until ResetAsync clears them.
 */
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Policy
{
    internal sealed class ReadOnlyPolicy : Contracts.Policy, ISchemaCache
    {
        private readonly ISchema schema;
        /// <summary>
        /// Maps a full type name to whether the annotation service reports that type as read-only;
        /// it is filled lazily by IsReadOnlyType and emptied by ResetAsync.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> readonlyTypes;
        private readonly IEffectiveAnnotationService annotationService;

        public ReadOnlyPolicy(ILog logger, ISchema schema, IEffectiveAnnotationService annotationService)
            : base(logger, PolicyType.Internal, BuiltinPolicyId.ReadOnly)
        {
            this.schema = schema;
            this.annotationService = annotationService;
            readonlyTypes = new ConcurrentDictionary<string, bool>();
            this.annotationService = annotationService;
        }

        public override async Task PostExecuteAsync(Provider.Contracts.Requests.ActionRequest request)
        {
            if (request.IsAnnotationRequest())
                await HandleReadonlyAnnotationAsync(request);
        }

        /// <summary>
        /// After clearing, the next IsReadOnlyType call asks the annotation service again for each
        /// type.
        /// </summary>
        public Task ResetAsync()
        {
            readonlyTypes.Clear();
            return Task.CompletedTask;
        }

        private async Task HandleReadonlyAnnotationAsync(Provider.Contracts.Requests.ActionRequest request)
        {
            // Only a result that is a sequence of effectiveAnnotation is handled; any other
            // result, or none, leaves the response as it is. ToList materializes it, so the
            // entries changed below are the same ones written back by SetResult.
            var annotations = (request.GetResponse().Result as IEnumerable<effectiveAnnotation>)?.ToList();
            if (annotations is null)
                return;

            // A null or empty terms list means no term filter, so the policy goes on; a non-empty
            // list without ReadOnly returns just below.
            var terms = request.GetCollectionParameter<string>("terms");

            // The Request was not issues for readonly, we can skip it
            if (terms is not null && terms.Any() && terms.Any(t => t.Equals(Constants.ShortTerms.ReadOnly, StringComparison.OrdinalIgnoreCase)) is false)
                return;

            // Stays null when terms is null, and then the response annotations themselves supply
            // System, Computed and Key. An empty terms list enters the branch below because it
            // lacks System.
            IEnumerable<effectiveAnnotation>? internalAnnotations = null;

            // The user did not request all terms - ReadOnly will need all
            if (terms is not null && (terms.Any(t => t.Equals(Constants.ShortTerms.System, StringComparison.OrdinalIgnoreCase)) is false
                || terms.Any(t => t.Equals(Constants.ShortTerms.Computed, StringComparison.OrdinalIgnoreCase)) is false
                || terms.Any(t => t.Equals(Constants.ShortTerms.Key, StringComparison.OrdinalIgnoreCase)) is false))
            {
                // The service is queried with the path minus its last segment, asking for exactly
                // the four terms that IsReadonlyTarget reads.
                var schemaRequestEntryPointPath = request.Path.RemoveLastSegment();
                internalAnnotations = await annotationService.GetAnnotationsAsync(schemaRequestEntryPointPath, new[]
                {
                    Constants.ShortTerms.ReadOnly, Constants.ShortTerms.System, Constants.ShortTerms.Computed, Constants.ShortTerms.Key
                });
            }

            var entityTypeKey = request.EntityType.FullTypeName();
            // Computed once per request; when it is true, every matching attribute target below is
            // marked read-only.
            var readOnlyType = IsReadOnlyType(request.EntityType, internalAnnotations ?? annotations);

            foreach (var annotation in annotations)
            {
                // Entries for which IsNotNullValue reports a ReadOnly value are skipped, so an
                // existing value is not replaced.
                if (annotation.IsNotNullValue(Constants.ShortTerms.ReadOnly))
                    continue;

                // A target such as "ns.user/displayName" splits into ["ns.user", "displayName"]; a
                // one-segment target names a type, not an attribute, and is skipped.
                var entityTypeRequestKey = annotation.target.Split("/");
                if (entityTypeRequestKey.Length == 1)
                    continue;

                var targetType = entityTypeRequestKey.First();
                if (schema.IsDerivedOrSameType(entityTypeKey, targetType) is false)
                    continue;

                if (readOnlyType || IsReadonlyTarget(annotation.target, internalAnnotations ?? annotations))
                    annotation.Set(Constants.ShortTerms.ReadOnly, true);
            }

            // Writes back the same list instance, now with ReadOnly set on the matched entries.
            request.SetResult(annotations);
        }

        /// <summary>
        /// Returns false when the target has no entry. Otherwise it returns true if any of
        /// ReadOnly, System, Key or Computed is true; a null value counts as false.
        /// </summary>
        private bool IsReadonlyTarget(string target, IEnumerable<effectiveAnnotation> annotations)
        {
            var targetAnnotation = annotations.GetTargetAnnotation(target);
            if (targetAnnotation is null)
                return false;

            return targetAnnotation.Get<bool?>(Constants.ShortTerms.ReadOnly) == true ||
                targetAnnotation.Get<bool?>(Constants.ShortTerms.System) == true||
                targetAnnotation.Get<bool?>(Constants.ShortTerms.Key) == true ||
                targetAnnotation.Get<bool?>(Constants.ShortTerms.Computed) == true;
        }

        /// <summary>
        /// The per-request annotations are checked first and are not cached. Only the annotation
        /// service lookup is memoized per full type name, and an unset ReadOnly term caches false.
        /// </summary>
        private bool IsReadOnlyType(IEdmEntityType entityType, IEnumerable<effectiveAnnotation> annotations)
        {
            var entityTypeKey = entityType.FullTypeName();
            if (IsReadonlyTarget(entityTypeKey, annotations))
                return true;

            return readonlyTypes.GetOrAdd(entityTypeKey, _ =>
            {
                var readonlyAnnotation = annotationService.GetTypeAnnotation(entityType, Constants.ShortTerms.ReadOnly);
                return readonlyAnnotation.IsValueSet(Constants.ShortTerms.ReadOnly)
                    && readonlyAnnotation.Get(Constants.ShortTerms.ReadOnly, false);
            });
        }
    }
}

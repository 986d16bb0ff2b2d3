/*
 * Builds the UI schema for one object, either an existing one fetched by its scheme path or a new
 * one that has no data yet. Create resolves the path into an entity type, optionally narrowed to a
 * complex property or redirected through a single-valued navigation property. It then fetches
 * instance annotations and the allowed navigation properties through action calls, filters the
 * type's properties against them, and for existing objects hides flagged properties that have no
 * value. The class keeps no state between calls apart from the injected services and the admin
 * query options.
 */
namespace Cyverex.ServiceManager.UIScheme;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Scheme;
using Microsoft.OData.Edm;
using Newtonsoft.Json.Linq;
using System.ComponentModel;

/// <summary>
/// Represents a factory used to create UI Scheme class.
/// </summary>
internal class UIObjectSchemaFactory : IUIObjectSchemaFactory
{
    private readonly ISchema edmScheme;
    private readonly IQueryFactory queryFactory;
    private readonly IExternalRequestService requestService;
    private readonly IAnnotationService annotationService;
    /// <summary>
    /// Built once per factory and sent as custom query options only when the context uses form
    /// annotations.
    /// </summary>
    private readonly IDictionary<string, Microsoft.Extensions.Primitives.StringValues> adminOptions = RequestExtension.CreateAdminPortalOptions();

    public UIObjectSchemaFactory(ISchema edmScheme, IQueryFactory queryFactory, IExternalRequestService requestService, IAnnotationService annotationService)
    {
        this.edmScheme = edmScheme;
        this.queryFactory = queryFactory;
        this.requestService = requestService;
        this.annotationService = annotationService;
    }

    public async Task<UIObjectSchema> Create(IUISchemeContext context, bool isNewObject)
    {
        var schemePath = context.SchemePath;
        // The out values are kept for the rest of Create: rootSchemePath is the owning entity's
        // path, and complexPath lists the name and type pairs of each complex segment.
        var isComplexSchemePath = schemePath.ParseSchemePath(out var rootSchemePath, out var complexPath);

        if (isComplexSchemePath)
        {
            // The type name of the innermost segment becomes the child context's OData type.
            var complexProperty = complexPath.Last().Item2;
            // The segment names are joined with dots, so the segments address and geo give the
            // model path address.geo.
            var path = string.Join('.', complexPath.Select(c => c.Item1));
            context = context.CreateChildContext(rootSchemePath, useFormAnnotations: false, complexModelPath: path, odatatype: complexProperty);
        }

        GraphObject graphObject = null;

        if (!isNewObject)
        {
            // For a complex path the root entity is fetched, not the property, because the complex
            // value lives inside that object.
            var pathProperties = isComplexSchemePath ? rootSchemePath.Split('/') : schemePath.Split('/');
            graphObject = await requestService.GetAsync(pathProperties, new[] { "*" });
        }

        // The type of the fetched object wins over the path's declared type, so derived instances
        // are described by their real type. New objects fall back to the declared type.
        var edmEntityType = edmScheme.GetEntityType(graphObject?.GetObjectType()) ?? GetEdmEntityType(context.SchemePath);
        var entitySchemePath = context.SchemePath;

        if (edmEntityType is not null)
        {
            var queryPath = queryFactory.CreatePath(entitySchemePath);

            // When the real type derives from the path's type, a type segment is added to the path
            // so that the annotation and navigation lookups target the derived type.
            if (queryPath.EntityType is not null && queryPath.EntityType != edmEntityType && edmEntityType.IsDerivedFrom(queryPath.EntityType))
            {
                entitySchemePath = GraphPath.Build(entitySchemePath, edmEntityType.FullTypeName());
            }
        }

        var instanceAnnotationNames = entitySchemePath.GetInstanceAnnotationsPath();
        var effectiveNavPropPaths = entitySchemePath.GetEffectiveNavigationProperties();

        // A first segment that is a navigation property means the scheme describes the related
        // entity itself, not a complex value. Only that first segment is followed from here on.
        if (isComplexSchemePath && edmScheme.GetNavigationProperty(edmEntityType, complexPath[0].Item1) is not null)
        {
            var singleNavigationPropertyPath = complexPath[0].Item1;

            var navigationPath = context.SchemePath + '/' + singleNavigationPropertyPath;
            instanceAnnotationNames = navigationPath.GetInstanceAnnotationsPath();
            effectiveNavPropPaths = navigationPath.GetEffectiveNavigationProperties();
            // These resets make the code below treat the navigation target as a plain entity. A
            // null complexPath also skips the descent into nested values for existing objects.
            isComplexSchemePath = false;
            edmEntityType = GetEdmEntityType(navigationPath);
            complexPath = null;
            schemePath = navigationPath;

            if (!isNewObject)
            {
                graphObject = await requestService.GetAsync(navigationPath.Split('/'), new[] { "*" });
            }

            // When creating a new object, graphObject is still null here, so the lookups below
            // fall back to the navigation path.
            var objectPath = graphObject?.Get<string>("objectPath") ?? navigationPath;
            // instance annotations apply to nav prop, not to actual object
            instanceAnnotationNames = objectPath.GetInstanceAnnotationsPath();
            // Both lookups are rebuilt from the related object's own path when the server supplies
            // it.
            effectiveNavPropPaths = objectPath.GetEffectiveNavigationProperties();
            // at this stage, the nav property IS actually the object our scheme will be based on
            edmEntityType = edmScheme.GetEntityType(graphObject?.GetObjectType()) ?? GetEdmEntityType(objectPath);
            // The child context is identified by the navigation property's id and typed with the
            // resolved entity type.
            context = context.CreateChildContext(
                parentComponentId: context.GetId(singleNavigationPropertyPath),
                odatatype: edmEntityType.FullName(),
                useFormAnnotations: false);
        }

        // The annotation action receives the fetched object as its entity argument, which is null
        // for new objects.
        var instanceAnnotateArgs = new Dictionary<string, object>()
        {
            { "entity", graphObject }
        };

        // Get instance annotations
        var annotations = await requestService.ExecuteActionAsync(instanceAnnotationNames, instanceAnnotateArgs) as IEnumerable<effectiveAnnotation>;
        // Order by target, this way when we add additional props to annotations like @UI.Placeholder (which are plucked out of what is returned from edmScheme.GetInstanceProperties)
        // these will be in defined order and not at the end of array. 
        var effectiveAnnotations = annotations.OrderBy(p => p.target).ToArray();

        // Only form-based contexts send the admin options.
        var formOptions = context.UseFormAnnotations ? adminOptions : null;

        var effectiveNavPropNamesObject = await requestService.ExecuteActionAsync(effectiveNavPropPaths, customQueryOptions: formOptions);
        // A null or differently shaped result becomes an empty array, and then every navigation
        // property is dropped at the filter below.
        var effectiveNavPropNames = (effectiveNavPropNamesObject as IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.navigationDescriptor>)?.ToArray() ?? Array.Empty<Cyverex.ServiceManager.Schema.Contracts.Models.navigationDescriptor>();
        // The annotation list is ordered by target before filtering, so the editable annotations
        // keep that order.
        var uiEffectiveAnnot = GetEditableAnnotations(effectiveAnnotations, isNewObject, context.UseFormAnnotations);
        // Any single annotation with the deep-insert flag set marks the root as supporting deep
        // insert. The null-conditional operator with false as fallback keeps this from failing.
        var isRootDeepInsertSupported = effectiveAnnotations?.Any(item => item.Get<bool?>(ShortTerms.DeepInsertSupported) == true) ?? false;

        var props = Enumerable.Empty<IEdmProperty>();
        // This is the default name. A complex scheme replaces it with the name of the complex
        // type.
        var displayName = edmEntityType.GetDisplayName(effectiveAnnotations);

        if (isComplexSchemePath)
        {
            // The walk starts at the entity type and steps down one complex segment per iteration.
            IEdmStructuredType complexType = edmEntityType;

            foreach (var complexPathItem in complexPath)
            {
                var typeProp = GetTypeProps(complexType).FirstOrDefault(p => p.Name.Equals(complexPathItem.Item1, StringComparison.OrdinalIgnoreCase));
                // The property is matched by name, ignoring case. AsElementType unwraps collection
                // types, so a segment that holds a collection of complex values still resolves to
                // its element type.
                complexType = typeProp?.Type.Definition.AsElementType() as IEdmStructuredType;

                if (complexType is null)
                {
                    throw new InvalidUISchemeException($"Invalid scheme path {schemePath}");
                }

                // An abstract declared type, or one that differs from the requested type name, is
                // swapped for the matching type in its hierarchy. If no type matches, the result
                // is null.
                if (complexType.IsAbstract || !complexType.FullTypeName().Equals(complexPathItem.Item2, StringComparison.OrdinalIgnoreCase))
                {
                    complexType = edmScheme.GetTypeHierarchy(complexType, true).FirstOrDefault(t => t.FullTypeName().Equals(complexPathItem.Item2, StringComparison.OrdinalIgnoreCase));
                }
            }

            // When the last segment does not resolve, props keeps its empty starting value and
            // displayName stays that of the entity.
            if (complexType is not null)
            {
                props = edmScheme.GetInstanceProperties(graphObject, complexPath.Select(x => x.Item1), complexType);
                displayName = complexType.GetDisplayName(effectiveAnnotations);
                props = context.UseFormAnnotations
                    ? props.GetEditableAdminFormProperties(complexType, effectiveAnnotations, edmScheme, isNewObject)
                    : props.GetEditableGraphProperties(complexType, effectiveAnnotations, edmScheme, isNewObject);
            }
        }
        else
        {
            // Structural properties always pass. A navigation property passes only when its name
            // is among the allowed navigation descriptors.
            props = edmScheme.GetInstanceProperties(graphObject, null, edmEntityType)
                            .Where(p => p.PropertyKind != EdmPropertyKind.Navigation || (p.PropertyKind == EdmPropertyKind.Navigation && effectiveNavPropNames.Any(item => item.name == p.Name)))
                            .ToArray();

            props = context.UseFormAnnotations
                    ? props.GetEditableAdminFormProperties(edmEntityType, effectiveAnnotations, edmScheme, isNewObject)
                    : props.GetEditableGraphProperties(edmEntityType, effectiveAnnotations, edmScheme, isNewObject);
        }

        if (props is null)
        {
            throw new InvalidUISchemeException($"Invalid scheme path {schemePath}");
        }

        // Hiding only applies to existing objects. New objects keep every property, since no value
        // can be set yet.
        if (!isNewObject)
        {
            if (!(complexPath is null))
            {
                // Steps the fetched root object down to the nested complex value. At the first
                // missing level the loop stops and graphObject is null.
                foreach (var item in complexPath)
                {
                    graphObject = graphObject.Get(item.Item1) as GraphObject;

                    if (graphObject is null)
                    {
                        break;
                    }
                }
            }

            // Collects the targets flagged to hide when empty whose value is unset on the object.
            var hiding = uiEffectiveAnnot.Where(annot => annot.Get<bool?>(ShortTerms.HideWhenEmpty) == true)
                            .Where(item => IfNotSet(item.target))
                            .Select(item => item.target)
                            .ToHashSet();

            if (hiding.Any())
            {
                // Properties are compared through the path built from the entity type, in the same
                // form as annotation targets.
                props = props.Where(item => !hiding.Contains(edmEntityType.GetPath(item.Name))).ToArray();
                uiEffectiveAnnot = uiEffectiveAnnot.Where(item => !hiding.Contains(item.target)).ToArray();
                effectiveAnnotations = effectiveAnnotations.Where(item => !hiding.Contains(item.target)).ToArray();
            }
        }

        return new UIObjectSchema(context, displayName, isRootDeepInsertSupported, edmEntityType, props, uiEffectiveAnnot.ToArray(), effectiveAnnotations.ToArray(), effectiveNavPropNames, graphObject: graphObject);

        #region Local Functions

        // Returns true when there is no object, so every flagged target is hidden. For a target
        // such as Ns.User/displayName, the first segment must be the entity type or a type it
        // inherits from; otherwise the target is kept. The last segment is the property whose
        // value is tested.
        bool IfNotSet(string target)
        {
            if (graphObject is null)
            {
                return true;
            }

            var path = target.Split("/");
            var typeName = path.First();
            var structuredType = edmScheme.GetStructuredType(typeName);

            if (structuredType is null || !structuredType.IsOrInheritsFrom(edmEntityType))
            {
                return false;
            }

            var propPath = path.Last();

            return !graphObject.IsValueSet(propPath);
        }
        #endregion
    }

    /// <summary>
    /// Returns the entity type declared by the path, which can be null if the path does not resolve
    /// to an entity.
    /// </summary>
    protected IEdmEntityType GetEdmEntityType(string schemePath)
    {
        return queryFactory.CreatePath(schemePath).EntityType;
    }

    private IEnumerable<IEdmProperty> GetTypeProps(IEdmStructuredType structuredType)
    {
        return edmScheme.GetProperties(structuredType);
    }

    /// <summary>
    /// Annotations with an admin form order above -1 count as form annotations. Form mode applies
    /// only when it is requested and at least one such annotation exists; otherwise the full list
    /// is returned. For new objects, read-only annotations are removed from the full list but not
    /// from the form annotations. In form mode, other annotations are appended only when the schema
    /// says they derive from some form annotation.
    /// </summary>
    private effectiveAnnotation[] GetEditableAnnotations(effectiveAnnotation[] effectiveAnnotations, bool isNewObject, bool useFromAnnotations)
    {
        var formsAnnotations = effectiveAnnotations.Where(a => a.GetAdminFormOrder(isNewObject) > -1).ToArray();
        var annotations = isNewObject ? effectiveAnnotations.Where(a => a.Get<bool?>(ShortTerms.ReadOnly) != true) : effectiveAnnotations;
        useFromAnnotations = useFromAnnotations && formsAnnotations.Any();

        var primary = useFromAnnotations ? formsAnnotations : annotations.ToArray();
        var derived = useFromAnnotations ? annotations.Except(formsAnnotations).Where(a => formsAnnotations.Any(fa => Extentions.EffectiveAnnotationExtentions.IsDerivedAnnotation(edmScheme, a, fa))) : Enumerable.Empty<effectiveAnnotation>();

        return primary.Concat(derived).ToArray();
    }
}

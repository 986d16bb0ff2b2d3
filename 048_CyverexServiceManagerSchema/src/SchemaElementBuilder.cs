/*
 * Builds OData EDM schema elements for a service model: complex types from loaded template
 * definitions, copies of existing enum and complex types under "cyverex.schema", and annotation
 * term types grouped by the kind of element they target. Every built type goes into one shared
 * case-insensitive cache. BuildTemplateTypes, CopyType and AddSchemaType fill that cache, and
 * GetSchemaType and GetTypeReference read it. Initialize then moves this state into an EdmModel:
 * it adds the cached types, attaches each registered annotation term as a property of the
 * annotation types, and declares bound functions and actions. Types and terms must be registered
 * before Initialize; those registered later reach the cache or dictionaries but not the model
 * already initialized.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Schema;

public class SchemaElementBuilder : ISchemaElementBuilder
{
    private readonly ILog logger;
    /// <summary>
    /// Keyed by full type name, ignoring case. For example, "Cyverex.Schema.Foo" and
    /// "cyverex.schema.foo" are the same entry, and the first type added under a name is kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEdmSchemaType> builtTypes;

    /// <summary>
    /// Each of the four annotation dictionaries maps a term's ValueName to the term's type. At
    /// Initialize, every entry becomes a structural property on two model types of the matching
    /// kind.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEdmTypeReference> propAnnotations;
    private readonly ConcurrentDictionary<string, IEdmTypeReference> navpropAnnotations;
    private readonly ConcurrentDictionary<string, IEdmTypeReference> typeAnnotations;
    private readonly ConcurrentDictionary<string, IEdmTypeReference> operationAnnotations;

    public SchemaElementBuilder(ILog logger)
    {
        this.logger = logger;
        // Only the type cache ignores case. The four annotation dictionaries use the default
        // ordinal, case-sensitive comparer, so term names that differ only in case are kept as
        // separate entries.
        builtTypes = new ConcurrentDictionary<string, IEdmSchemaType>(StringComparer.OrdinalIgnoreCase);

        propAnnotations = new();
        navpropAnnotations = new();
        typeAnnotations = new();
        operationAnnotations = new();
    }

    public void Initialize(EdmModel model)
    {
        // ExtendSchemaTypes reads the cache and annotation dictionaries as they stand at this
        // call. The function and action builders that follow only look up types by name in the
        // model and add operations, so those types must already be declared there.
        ExtendSchemaTypes(model);

        BuildFunctions(model);
        BuildActions(model);
    }

    public IEdmTypeReference CopyType(IEdmTypeReference source)
    {
        // Besides returning the copy, this caches "cyverex.schema" copies of any enum or complex
        // type it meets, and Initialize later adds those copies to the model.
        return CopyTypeReference(source);
    }

    public void ExtendAnnotationTypes(Term term)
    {
        // Each appliesTo entry is matched without regard to case, and entries naming none of the
        // listed targets are ignored. For example, ["Property", "EntityType"] gives Property and
        // Type. ["EntitySet", "NavigationProperty"] gives NavigationProperty twice, which is
        // harmless because the second registration finds the same type definition.
        var targetTypes = new List<AnnotationKind>();
        if (term.PersistentTerm?.appliesTo?.Any() == true)
        {
            foreach (var target in term.PersistentTerm.appliesTo)
            {
                if (target.Equals("Property", StringComparison.OrdinalIgnoreCase))
                {
                    targetTypes.Add(AnnotationKind.Property);
                }
                else if (target.Equals("NavigationProperty", StringComparison.OrdinalIgnoreCase)
                    || target.Equals("EntitySet", StringComparison.OrdinalIgnoreCase))
                {
                    targetTypes.Add(AnnotationKind.NavigationProperty);
                }
                else if (target.Equals("ComplexType", StringComparison.OrdinalIgnoreCase)
                    || target.Equals("EntityType", StringComparison.OrdinalIgnoreCase))
                {
                    targetTypes.Add(AnnotationKind.Type);
                }
                else if (target.Equals("Action", StringComparison.OrdinalIgnoreCase)
                    || target.Equals("Function", StringComparison.OrdinalIgnoreCase))
                {
                    targetTypes.Add(AnnotationKind.Operation);
                }
            }
        }

        // When no entry matched, or the term has no appliesTo list, the term is registered for
        // every value EnumExtension.GetValues yields for AnnotationKind.
        if (!targetTypes.Any())
        {
            targetTypes.AddRange(EnumExtension.GetValues<AnnotationKind>());
        }

        foreach (var targetType in targetTypes)
        {
            ExtendAnnotationTypes(term, targetType);
        }
    }

    public IEdmTypeReference? ExtendAnnotationTypes(Term term, AnnotationKind targetType)
    {
        // The kind picks one of four dictionaries. A kind outside these four leaves target null
        // and takes the error branch, which returns null.
        ConcurrentDictionary<string, IEdmTypeReference>? target = null;
        if (targetType == AnnotationKind.Property)
        {
            target = propAnnotations;
        }
        else if (targetType == AnnotationKind.NavigationProperty)
        {
            target = navpropAnnotations;
        }
        else if (targetType == AnnotationKind.Type)
        {
            target = typeAnnotations;
        }
        else if (targetType == AnnotationKind.Operation)
        {
            target = operationAnnotations;
        }

        if (target != null)
        {
            // The first type registered under a ValueName is kept. A later term with the same
            // ValueName but a different type definition, compared by reference, is only logged:
            // the dictionary keeps the first type, yet this call still returns the new term's own
            // type.
            if (!target.TryGetValue(term.ValueName, out var type))
            {
                target.TryAdd(term.ValueName, term.NativeTerm.Type);
            }
            else if (type.Definition != term.NativeTerm.Type.Definition)
            {
                logger.Error("Schema: annotation type ambiguity: " + type.FullName() + " vs " + term.NativeTerm.Type.FullName());
            }

            return term.NativeTerm.Type;
        }
        else
        {
            logger.Error($"Schema: unexpected annotation target. Term: {term.FullName} Target: {targetType}");

            return null;
        }
    }

    public void BuildTemplateTypes(structuredType[] loadedTypes)
    {
        // Complex Types
        foreach (var type in loadedTypes)
        {
            // Templates used as a base or property type may already have been built while an
            // earlier template was processed; for those, the call returns the cached type. Entity
            // templates are logged and skipped.
            if (!type.isEntity)
            {
                BuildTemplateComplexType(type, loadedTypes);
            }
            else
            {
                logger.Warn("Entity types are not supported yet. Type:" + type.fullName);
            }
        }
    }

    public IEdmTypeReference? GetTypeReference(string typeName)
    {
        return BuildTypeReference(typeName);
    }

    #region Entity builders
    /// <summary>
    /// The name is matched exactly against each template's computed full name. If no template
    /// matches, FindType gives null and BuildTemplateComplexType returns null at once, which lets
    /// BuildTypeReference fall back to the cache.
    /// </summary>
    private IEdmComplexType? BuildComplexType(string fullName, structuredType[] loadedTypes)
    {
        var complexType = FindType(loadedTypes, fullName);

        return BuildTemplateComplexType(complexType, loadedTypes);
    }

    /// <summary>
    /// Returns null when the template is missing or unnamed, or when its base type cannot be built.
    /// In that last case the type itself is never cached.
    /// </summary>
    private IEdmComplexType? BuildTemplateComplexType(structuredType? complexType, structuredType[] loadedTypes)
    {
        var typeName = GetFullTypeName(complexType);
        if (typeName == null)
        {
            return null;
        }

        // A template with no namespace goes into "cyverex.graph". This matches GetFullTypeName, so
        // the cache key and the declared type agree.
        var ns = complexType.@namespace ?? "cyverex.graph";

        // A template already built, for example as another template's base or property type, is
        // returned as is, so each full name yields one shared type object.
        var built = GetSchemaType<IEdmComplexType>(typeName);
        if (built != null)
        {
            return built;
        }

        // check base type
        IEdmComplexType? baseType = null;
        if (!string.IsNullOrEmpty(complexType.baseTypeName))
        {
            // The base is built recursively from the same template array, so a chain such as C : B
            // : A builds A first, then B, then C.
            baseType = BuildComplexType(complexType.baseTypeName, loadedTypes);
            if (baseType == null)
            {
                logger.Warn("Unable to build base type " + complexType.baseTypeName);

                return null;
            }
        }

        // The declared name is camelized; the namespace is used as given.
        var edmType = new EdmComplexType(ns, complexType.name.Camelize(), baseType, complexType.isAbstract, complexType.isOpen);

        // The type is cached before its properties are populated, so a property of this type, or of
        // a template that refers back to it, finds it instead of building it again.
        AddSchemaType(edmType);

        PopulateTypeProperties(edmType, complexType.declaredStructuralProperties, loadedTypes);

        return edmType;
    }

    /// <summary>
    /// A property whose type cannot be resolved is skipped. So is any property whose camelized name
    /// equals, ignoring case, one already declared on this type, so the first such property wins.
    /// Inherited properties are not checked, since only DeclaredProperties is searched.
    /// </summary>
    public void PopulateTypeProperties(EdmStructuredType type, IEnumerable<structuralProperty> properties, structuredType[] loadedTypes)
    {
        // complex type properties
        foreach (var prop in properties)
        {
            var builtProp = BuildStructuralProperty(prop, loadedTypes, type);

            if (builtProp != null && !type.DeclaredProperties.Any(x => x.Name.Equals(builtProp.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                type.AddProperty(builtProp);
            }
        }
    }

    private IEdmStructuralProperty? BuildStructuralProperty(structuralProperty property, structuredType[] loadedTypes, IEdmStructuredType tgtType)
    {
        // Resolution passes the template array along, so a property typed by another template
        // builds that template on demand.
        var typeRef = BuildTypeReference(property.type, property.collection, loadedTypes);
        if (typeRef == null)
        {
            logger.Warn("Type ref is null. Property: " + property.name);

            return null;
        }

        return new EdmStructuralProperty(tgtType, property.name.Camelize(), typeRef);
    }
    #endregion

    #region Type builders
    /// <summary>
    /// Parses the "Collection(...)" wrapper. For "Collection(Edm.String)", splitting on '(' and ')'
    /// gives "Collection", "Edm.String" and an empty string, so index 1 yields "Edm.String" with
    /// collection true. No template array is passed on, so only core EDM types and types already
    /// cached resolve; templates are not built here.
    /// </summary>
    private IEdmTypeReference? BuildTypeReference(string typeName)
    {
        var name = typeName;
        var collection = typeName.StartsWith("Collection(", StringComparison.OrdinalIgnoreCase);
        if (collection)
        {
            name = typeName.Split('(', ')')[1];
        }

        return BuildTypeReference(name, collection, null);
    }

    private IEdmTypeReference? BuildTypeReference(string typeName, bool collection, structuredType[]? loadedTypes)
    {
        var refName = typeName;
        // Lookup order: a core EDM type such as "Edm.Int32" first, then a template from
        // loadedTypes, then the cache of types already built or added.
        IEdmSchemaType? type = EdmCoreModel.Instance.FindDeclaredType(refName);
        if (type == null)
        {
            if (loadedTypes != null)
            {
                type = BuildComplexType(refName, loadedTypes);
            }

            if (type == null)
            {
                type = GetSchemaType<IEdmSchemaType>(refName);
            }
        }

        if (type == null)
        {
            logger.Warn($"Unable to build type '{refName}'");

            return null;
        }

        // Every element reference made here is nullable. Untyped maps to a nullable string; entity
        // and other kinds give null and a warning.
        IEdmTypeReference? propertyType = type.TypeKind switch
        {
            EdmTypeKind.Primitive => new EdmPrimitiveTypeReference((IEdmPrimitiveType)type, true),
            EdmTypeKind.Enum => new EdmEnumTypeReference((IEdmEnumType)type, true),
            EdmTypeKind.Complex => new EdmComplexTypeReference(type as IEdmComplexType, true),
            EdmTypeKind.Untyped => EdmCoreModel.Instance.GetString(true),
            _ => null
        };
        if (propertyType == null)
        {
            logger.Warn("Unsupported property type kind " + type.TypeKind);

            return null;
        }

        if (collection)
        {
            propertyType = new EdmCollectionTypeReference(new EdmCollectionType(propertyType));
        }

        return propertyType;
    }
    #endregion

    #region Schema Initialization
    /// <summary>
    /// Each annotation dictionary feeds two model types: a definition type such as
    /// "propertyAnnotation" and the matching effective type such as "propertyEffectiveAnnotation".
    /// Every registered term therefore becomes a property on both.
    /// </summary>
    private void ExtendSchemaTypes(EdmModel model)
    {
        // import built types
        foreach (var type in builtTypes)
        {
            // Types are matched by full name. When a type with that name is already declared in
            // the model, the model's type stays and the cached one is not added.
            if (model.FindDeclaredType(type.Value.FullName()) == null)
            {
                model.AddElement(type.Value);
            }
        }

        // register annotation types
        ExtendSchemaType(model, "propertyAnnotation", propAnnotations);
        ExtendSchemaType(model, "navigationPropertyAnnotation", navpropAnnotations);
        ExtendSchemaType(model, "typeAnnotation", typeAnnotations);
        ExtendSchemaType(model, "operationAnnotation", operationAnnotations);

        // register instance annotation types
        ExtendSchemaType(model, "propertyEffectiveAnnotation", propAnnotations);
        ExtendSchemaType(model, "navigationPropertyEffectiveAnnotation", navpropAnnotations);
        ExtendSchemaType(model, "typeEffectiveAnnotation", typeAnnotations);
        ExtendSchemaType(model, "operationEffectiveAnnotation", operationAnnotations);
    }

    private void ExtendSchemaType(EdmModel model, string typeName, ConcurrentDictionary<string, IEdmTypeReference> props)
    {
        // The type name is resolved through GetCyverexFullName. Each dictionary entry becomes a
        // structural property named by the term's ValueName and typed by the term's type.
        var type = model.FindType(typeName.GetCyverexFullName()) as EdmStructuredType;
        foreach (var prop in props)
        {
            type.AddStructuralProperty(prop.Key, prop.Value);
        }
    }

    private void BuildFunctions(EdmModel model)
    {
        // Both navigation overloads and all annotation functions and actions bind to this one
        // entity type.
        var entityType = model.GetEntityType<entity>();

        // dynamic navigation properties
        BuildEffectiveNavigationFunction(model, entityType, false);
        BuildEffectiveNavigationFunction(model, entityType, true);

        // dynamic annotations
        BuildAnnotationFunctions(model, entityType);
    }

    private void BuildActions(EdmModel model)
    {
        // Four overloads of "createAnnotation" share one name and differ by binding type and
        // returned annotation type. Only the type-level overload omits the optional "type"
        // parameter.
        BuildCreateAnnotationAction(model, "cyverex.graph.structuralProperty", "cyverex.graph.propertyAnnotation", true);
        BuildCreateAnnotationAction(model, "cyverex.graph.navigationProperty", "cyverex.graph.navigationPropertyAnnotation", true);
        BuildCreateAnnotationAction(model, "cyverex.graph.schemaOperation", "cyverex.graph.operationAnnotation", true);
        BuildCreateAnnotationAction(model, "cyverex.graph.structuredType", "cyverex.graph.typeAnnotation", false);

        BuildExportAction(model);
        BuildMergeAction(model);
    }

    /// <summary>
    /// Declares one overload of "effectiveNavigationProperties", bound to a single entity or, when
    /// collection is true, to a collection of entities. Both overloads return a collection of
    /// non-null navigationDescriptor values, and the function is bound, not composable, with no
    /// entity set path.
    /// </summary>
    private static void BuildEffectiveNavigationFunction(EdmModel model, IEdmEntityType entityType, bool collection)
    {
        IEdmTypeReference returnType = new EdmEntityTypeReference(entityType, false);
        if (collection)
        {
            returnType = EdmCoreModel.GetCollection(returnType);
        }

        var collType = new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(model.GetComplexType("cyverex.graph.navigationDescriptor"), false)));
        var func = new EdmFunction("cyverex.graph", "effectiveNavigationProperties", collType, true, null, false);
        func.AddParameter("bindingParameter", returnType);

        model.AddElement(func);
    }

    /// <summary>
    /// effectiveAnnotations and effectiveActionAnnotations each get a collection-bound and a
    /// single-bound overload. All four take an optional "terms" list of non-null strings and return
    /// a collection of effectiveAnnotation values.
    /// </summary>
    private static void BuildAnnotationFunctions(EdmModel model, IEdmEntityType bindType)
    {
        var annoType = new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(model.GetComplexType("cyverex.graph.effectiveAnnotation"), false)));
        var termsType = EdmCoreModel.GetCollection(EdmCoreModel.Instance.GetString(false));
        var termType = new EdmEntityTypeReference(bindType, false);

        Dictionary<string, IEdmTypeReference> paramaters = new()
        {
            { "terms", termsType }
        };

        BuilEffectiveAnnotationFunction("effectiveAnnotations", paramaters, model, termType, annoType, true);
        BuilEffectiveAnnotationFunction("effectiveAnnotations", paramaters, model, termType, annoType, false);

        paramaters = new()
        {
            { "terms", termsType }
        };

        BuilEffectiveAnnotationFunction("effectiveActionAnnotations", paramaters, model, termType, annoType, true);
        BuilEffectiveAnnotationFunction("effectiveActionAnnotations", paramaters, model, termType, annoType, false);

        // instance annotation actions
        BuildInstanceAnnotationAction(model, termType, termsType, annoType);
    }

    /// <summary>
    /// Parameters from the dictionary are all added as optional, after the binding parameter; a
    /// null dictionary adds none.
    /// </summary>
    private static void BuilEffectiveAnnotationFunction(string funcName, Dictionary<string, IEdmTypeReference>? parameters, EdmModel model, IEdmTypeReference entityType, IEdmTypeReference returnType, bool collection)
    {
        if (collection)
        {
            entityType = EdmCoreModel.GetCollection(entityType);
        }

        var func = new EdmFunction("cyverex.graph", funcName, returnType, true, null, false);
        func.AddParameter("bindingParameter", entityType);
        if (parameters != null)
        {
            foreach (var param in parameters)
            {
                func.AddOptionalParameter(param.Key, param.Value);
            }
        }

        model.AddElement(func);
    }

    /// <summary>
    /// Unlike the functions, this is an action bound to a single entity only. The same entity
    /// reference also types its optional "entity" parameter.
    /// </summary>
    private static void BuildInstanceAnnotationAction(EdmModel model, IEdmTypeReference entityType, IEdmTypeReference termsType, IEdmTypeReference returnType)
    {
        var action = new EdmAction("cyverex.graph", "getInstanceAnnotations", returnType, true, null);
        action.AddParameter("bindingParameter", entityType);
        action.AddOptionalParameter("terms", termsType);
        action.AddOptionalParameter("entity", entityType);

        model.AddElement(action);
    }

    private void BuildCreateAnnotationAction(EdmModel model, string bindType, string returnType, bool addType)
    {
        var stringType = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), true);
        var numType = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.Int32), true);
        // The entity type named by returnType becomes the nullable return value, while the one
        // named by bindType becomes the non-null binding parameter.
        var retType = model.GetEntityType(returnType);
        var returnRef = new EdmEntityTypeReference(model.GetEntityType(bindType), false);
        var retVal = new EdmEntityTypeReference(retType, true);
        var action = new EdmAction("cyverex.graph", "createAnnotation", retVal, true, null);
        action.AddParameter("bindingParameter", returnRef);
        if (addType)
        {
            action.AddOptionalParameter("type", stringType);
        }

        action.AddOptionalParameter("source", stringType);
        action.AddOptionalParameter("priority", numType);

        model.AddElement(action);
    }

    private void BuildExportAction(EdmModel model)
    {
        var schemaType = model.GetEntityType("cyverex.graph.schemaAnnotation");

        var stringType = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), true);
        var returnRef = new EdmEntityTypeReference(schemaType, false);
        // A null return type declares an action with no return value; "file" is a required
        // parameter of nullable string type.
        var action = new EdmAction("cyverex.graph", "exportAnnotation", null, true, null);
        action.AddParameter("bindingParameter", returnRef);
        action.AddParameter("file", stringType);

        model.AddElement(action);
    }

    private void BuildMergeAction(EdmModel model)
    {
        var schemaType = model.GetEntityType("cyverex.graph.schemaAnnotation");

        var returnRef = new EdmEntityTypeReference(schemaType, false);
        // Uses the same binding as exportAnnotation, but with no other parameter and no return
        // value.
        var action = new EdmAction("cyverex.graph", "mergeAnnotation", null, true, null);
        action.AddParameter("bindingParameter", returnRef);

        model.AddElement(action);
    }
    #endregion

    /// <summary>
    /// Copies an existing enum into "cyverex.schema", camelizing the type and member names but
    /// keeping the member values. It is cached by short name, which GetSchemaType resolves through
    /// the "cyverex.schema." prefix.
    /// </summary>
    private IEdmEnumType? BuildEnumType(IEdmEnumType? enumType)
    {
        if (enumType == null)
        {
            return null;
        }

        // check built type
        var builtType = GetSchemaType<IEdmEnumType>(enumType.Name);
        if (builtType != null)
        {
            return builtType;
        }

        // create enum type
        var newType = new EdmEnumType("cyverex.schema", enumType.Name.Camelize(), enumType.UnderlyingType, enumType.IsFlags);

        // populate members
        foreach (var member in enumType.Members)
        {
            newType.AddMember(new EdmEnumMember(newType, member.Name.Camelize(), member.Value));
        }

        // The copy is cached only after its members are added. Members refer only to the new type,
        // so nothing here can recurse back into this method.
        AddSchemaType(newType);

        return newType;
    }

    /// <summary>
    /// The name is tried as given first, then as a camelized short name under "cyverex.schema". For
    /// example, "Foo" also finds "cyverex.schema.foo". A cached type of a different kind yields
    /// null.
    /// </summary>
    private T? GetSchemaType<T>(string? name) where T : class, IEdmSchemaType
    {
        if (name == null)
        {
            return null;
        }

        if (!builtTypes.TryGetValue(name, out var type))
        {
            builtTypes.TryGetValue("cyverex.schema." + name.Camelize(), out type);
        }

        return type as T;
    }

    public void AddSchemaType(IEdmSchemaType type)
    {
        // This method is public, so callers can place types in the cache, where Initialize later
        // imports them and GetTypeReference resolves them.
        builtTypes.TryAdd(type.FullTypeName(), type);
    }

    /// <summary>
    /// Copies an existing complex type, together with its base chain, into "cyverex.schema" and
    /// always marks it open. Only structural properties are copied.
    /// </summary>
    private IEdmComplexType? BuildComplexType(IEdmComplexType? complexType)
    {
        if (complexType == null)
        {
            return null;
        }

        // check built type
        var builtType = GetSchemaType<IEdmComplexType>(complexType.Name);
        if (builtType != null)
        {
            return builtType;
        }

        // check base type
        var baseType = BuildComplexType(complexType.BaseComplexType());

        // A type without a base gets null here, because BuildComplexType returns null for null
        // input, so the copy has no base either.
        var edmType = new EdmComplexType("cyverex.schema", complexType.Name.Camelize(), baseType, complexType.IsAbstract, true);
        // The copy is cached before its properties are copied. A property whose type refers back
        // to this type then reuses this copy instead of recursing without end.
        AddSchemaType(edmType);

        foreach (var prop in complexType.DeclaredProperties)
        {
            // Navigation properties are dropped, and properties whose type cannot be copied are
            // skipped. Unlike the template path, names are not checked for duplicates here.
            if (prop.PropertyKind == EdmPropertyKind.Structural)
            {
                var builtProp = BuildStructuralProperty((IEdmStructuralProperty)prop, edmType);
                if (builtProp != null)
                {
                    edmType.AddProperty(builtProp);
                }
            }
        }

        return edmType;
    }

    private IEdmStructuralProperty? BuildStructuralProperty(IEdmStructuralProperty property, IEdmStructuredType tgtType)
    {
        // Copying the property type may itself copy further enum and complex types into the cache.
        var typeRef = CopyTypeReference(property.Type);
        if (typeRef == null)
        {
            logger.Warn("Type ref is null. Property: " + property.Name);

            return null;
        }

        return new EdmStructuralProperty(tgtType, property.Name.Camelize(), typeRef);
    }

    /// <summary>
    /// A collection is unwrapped to its element type, converted, and wrapped again. The result is
    /// always nullable, whatever the source nullability was. Enum and complex elements are replaced
    /// by their "cyverex.schema" copies.
    /// </summary>
    private IEdmTypeReference? CopyTypeReference(IEdmTypeReference? srcRef)
    {
        // For example, a non-nullable Collection(Edm.Int32) gives a collection of nullable
        // Edm.Int32, while an entity element type gives null and a warning.
        var isCollection = srcRef.IsCollection();
        var type = srcRef.Definition.AsElementType();

        IEdmTypeReference? propertyType = type.TypeKind switch
        {
            EdmTypeKind.Untyped => EdmCoreModel.Instance.GetString(true),
            EdmTypeKind.Primitive => new EdmPrimitiveTypeReference((IEdmPrimitiveType)type, true),
            EdmTypeKind.Enum => new EdmEnumTypeReference(BuildEnumType(type as IEdmEnumType), true),
            EdmTypeKind.Complex => new EdmComplexTypeReference(BuildComplexType(type as IEdmComplexType), true),
            _ => null
        };
        if (propertyType == null)
        {
            logger.Warn("Unsupported property type kind " + type.TypeKind);

            return null;
        }

        if (isCollection)
        {
            propertyType = new EdmCollectionTypeReference(new EdmCollectionType(propertyType));
        }

        return propertyType;
    }

    /// <summary>
    /// For example, a name of "address" with no namespace gives "cyverex.graph.address". An empty
    /// or missing name gives null.
    /// </summary>
    private static string? GetFullTypeName(structuredType? type)
    {
        // The namespace and name are used exactly as stored, without camelizing.
        return !string.IsNullOrEmpty(type?.name) ? (type.@namespace ?? "cyverex.graph") + "." + type.name : null;
    }

    private static structuredType? FindType(structuredType[] allTypes, string fullName)
    {
        // Matching is ordinal and case-sensitive, unlike the type cache. The first template with
        // that full name wins, and null is returned when none matches.
        return allTypes.FirstOrDefault(a => GetFullTypeName(a) == fullName);
    }
}

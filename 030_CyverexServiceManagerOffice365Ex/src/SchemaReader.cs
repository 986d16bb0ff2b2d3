/*
 * Translates an OData CSDL schema read from a file into a target EDM model, renaming types and
 * members into a target namespace with camelized names. Read drives a fixed pipeline: enums first,
 * then entity and complex type hierarchies, then properties, operations, terms and annotations,
 * because each later step looks up target types through the source-to-target dictionaries the
 * earlier steps fill. Finished elements are added to the target model, and every entity set and
 * singleton becomes a navigation property on the supplied root type. Annotations are not copied
 * into the model. They are only mined for readonly properties and custom query names, which are
 * exposed through ReadonlyProps and Queries.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Microsoft.OData.Edm.Vocabularies;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

#nullable disable

namespace Cyverex.ServiceManager.Office365.Exchange
{
    public sealed class SchemaReader : ISchemaReader
    {
        private readonly ILog logger;
        private readonly IFileSystemService fileSystemService;

        /// <summary>
        /// Target terms and operations built by BuildTerms and BuildOperations.
        /// ResolveAnnotationTarget searches operations, so it must be filled before annotations are
        /// collected.
        /// </summary>
        private readonly List<IEdmTerm> terms = new();
        private readonly List<IEdmOperation> operations = new();
        /// <summary>
        /// Maps each source entity or complex type to its newly created target type. Most later
        /// steps look types up here, and the indexer throws KeyNotFoundException when a source type
        /// was never mapped.
        /// </summary>
        private readonly Dictionary<IEdmStructuredType, IEdmStructuredType> structuredTypes = new();
        /// <summary>
        /// Maps each source enum type to its target copy; filled first because type references to
        /// enums resolve through it.
        /// </summary>
        private readonly Dictionary<IEdmEnumType, IEdmEnumType> enumTypes = new();
        /// <summary>
        /// Keyed by the target type, not the source type, holding names of properties listed as
        /// non-updatable. Filled only by CollectReadonlyProperties.
        /// </summary>
        private readonly Dictionary<IEdmStructuredType, HashSet<string>> readonlyProps = new();
        /// <summary>
        /// Keyed by the target entity type, holding custom query option names. Filled only by
        /// CollectCustomQueries.
        /// </summary>
        private readonly Dictionary<IEdmStructuredType, HashSet<string>> customQueries = new();

        public SchemaReader(
            ILog logger,
            IFileSystemService fileSystemService)
        {
            this.logger = logger;
            this.fileSystemService = fileSystemService;
        }

        /// <summary>
        /// Holds the parsed source model from the last Read; null until Read has run.
        /// </summary>
        public IEdmModel NativeModel { get; private set; }

        public IDictionary<IEdmStructuredType, IEdmStructuredType> StructuredTypes => structuredTypes;
        /// <summary>
        /// Always empty: rebuilt annotations are used internally and never exposed or added to the
        /// target model.
        /// </summary>
        public IEnumerable<IEdmVocabularyAnnotation> Annotations => Array.Empty<IEdmVocabularyAnnotation>();
        public IDictionary<IEdmStructuredType, HashSet<string>> Queries => customQueries;

        public IDictionary<IEdmStructuredType, HashSet<string>> ReadonlyProps => readonlyProps;

        /// <summary>
        /// Fields are never cleared, so a second Read on the same instance appends to the earlier
        /// lists and dictionaries.
        /// </summary>
        public void Read(
            string schemaSource,
            string targetNamespace,
            EdmModel targetModel,
            EdmEntityType targetRoot)
        {
            NativeModel = Load(schemaSource);

            // If this type is not in the target model the cast yields null, and root entity types
            // are then created without a base type.
            var graphObjectType = targetModel.FindType("cyverex.graph.entity") as IEdmEntityType;
            var targetRootBase = targetModel.FindType("microsoft.exo.exchangeRoot") as IEdmEntityType;

            BuildEnumTypes(targetNamespace);
            // Passing null as the source base starts at entity types with no base type; each of
            // them is rebased onto graphObjectType.
            BuildEntityTypeRecursive(null, graphObjectType, targetNamespace);
            // Root complex types keep no base type, unlike root entity types.
            BuildComplexTypeRecursive(null, null, targetNamespace);
            // Must follow both recursive builds, because properties look up their declaring and
            // referenced types in structuredTypes.
            BuildProperties();
            BuildOperations(targetNamespace, targetRootBase);
            BuildTerms();
            // Runs after operations are built because operation annotations are matched against
            // the target operations list.
            CollectAnnotations();

            targetModel.AddElements(enumTypes.Values);
            targetModel.AddElements(structuredTypes.Values.Cast<IEdmSchemaElement>());
            targetModel.AddElements(operations);
            targetModel.AddElements(terms);
            // Last step: adds one navigation property to targetRoot for each entity set and
            // singleton in the source container.
            AddContainerElements(targetRoot);
        }

        private IEdmModel Load(string schemaSource)
        {
            // A null result means the file could not be read; it is turned into a logged
            // FileNotFoundException.
            var content = fileSystemService.TryReadText(schemaSource);
            if (content == null)
            {
                logger.Error($"Schema file was not found. Path: {schemaSource}");
                throw new FileNotFoundException();
            }

            // The text is parsed as XML first, then as CSDL; CsdlReader.Parse throws if the
            // document is not valid CSDL.
            var doc = CsdlReader.Parse(XElement.Parse(content).CreateReader());
            return doc;
        }

        private void BuildEnumTypes(string targetNamespace)
        {
            // This local shadows the field of the same name, which is why the insert below uses
            // this.enumTypes.
            var enumTypes = NativeModel.SchemaElements.OfType<IEdmEnumType>();
            foreach (var type in enumTypes)
            {
                // Underlying type, flags setting and member values are kept; only the type and
                // member names are camelized.
                var tgt = new EdmEnumType(targetNamespace, type.Name.Camelize(), type.UnderlyingType, type.IsFlags);
                foreach (var member in type.Members)
                {
                    tgt.AddMember(new EdmEnumMember(tgt, member.Name.Camelize(), member.Value));
                }

                this.enumTypes.Add(type, tgt);
            }
        }

        private void BuildEntityTypeRecursive(
            IEdmEntityType baseType,
            IEdmEntityType newBaseType,
            string targetNamespace)
        {
            // Reference equality on BaseType walks the inheritance tree one level at a time. Each
            // call takes the children of baseType, and the recursion below takes their children,
            // so a target base is always created before its derived types.
            var entityTypes = NativeModel.SchemaElements.OfType<IEdmEntityType>()
                .Where(a => a.BaseType == baseType);
            foreach (var type in entityTypes)
            {
                var targetType = new EdmEntityType(
                    targetNamespace,
                    type.Name.Camelize(),
                    newBaseType,
                    type.IsAbstract,
                    isOpen: true,
                    hasStream: type.HasStream);
                // Each source type has a single base and is therefore visited once, so Add does
                // not meet duplicate keys within one Read.
                this.structuredTypes.Add(type, targetType);

                // The freshly built target type becomes the base for the next level, mirroring the
                // source hierarchy in the target namespace.
                BuildEntityTypeRecursive(type, targetType, targetNamespace);
            }
        }

        private void BuildComplexTypeRecursive(
            IEdmComplexType baseType,
            IEdmComplexType newBaseType,
            string targetNamespace)
        {
            // Same walk as for entity types, but open-ness is copied from the source instead of
            // being forced to true.
            var entityTypes = NativeModel.SchemaElements.OfType<IEdmComplexType>()
                .Where(a => a.BaseType == baseType);
            foreach (var type in entityTypes)
            {
                var targetType = new EdmComplexType(
                    targetNamespace,
                    type.Name.Camelize(),
                    newBaseType,
                    type.IsAbstract,
                    type.IsOpen);
                this.structuredTypes.Add(type, targetType);

                BuildComplexTypeRecursive(type, targetType, targetNamespace);
            }
        }

        private void BuildProperties()
        {
            // Only declared properties are copied; inherited ones reach derived target types
            // through the mirrored base types.
            var srcTypeRootProps = NativeModel.SchemaElements.OfType<IEdmStructuredType>();
            foreach (var type in srcTypeRootProps)
            {
                // The cast is needed because AddProperty exists on the concrete EdmStructuredType.
                var tgtType = (EdmStructuredType)structuredTypes[type];

                foreach (var prop in type.DeclaredProperties)
                {
                    this.CopyProperty(prop, tgtType);
                }
            }
        }

        private void BuildOperations(string targetNamespace, IEdmEntityType exchangeRoot)
        {
            var nativeOps = NativeModel.SchemaElements.OfType<IEdmOperation>();
            foreach (var src in nativeOps)
            {
                IEdmTypeReference retType = null;
                // An operation without a return type keeps retType null. One whose return type
                // cannot be mapped is dropped entirely with a warning.
                if (src.ReturnType is not null)
                {
                    retType = BuildTypeReference(src.ReturnType);
                    if (retType is null)
                    {
                        logger.WarnFormat("Type ref is null. Operation: {0}",
                            src.FullName());
                        continue;
                    }
                }

                EdmOperation op;
                if (src is IEdmAction action)
                {
                    // Every target operation is created as bound, whether or not the source one
                    // was.
                    op = new EdmAction(
                        targetNamespace,
                        action.Name.Camelize(),
                        retType,
                        isBound: true,
                        entitySetPathExpression: action.EntitySetPath);
                }
                else if (src is IEdmFunction function)
                {
                    op = new EdmFunction(
                        targetNamespace,
                        function.Name.Camelize(),
                        retType,
                        isBound: true,
                        entitySetPathExpression: function.EntitySetPath,
                        isComposable: function.IsComposable);
                }
                else
                {
                    // Only actions and functions are translated; any other operation kind is
                    // skipped silently.
                    continue;
                }

                // For source operations that were unbound, a binding parameter of the exchange
                // root type is prepended. Bound source operations keep their own first parameter,
                // converted like the others.
                var parameters = BuildParameters(src.Parameters, op, src.IsBound ? null : exchangeRoot);
                // A null list means at least one parameter type could not be mapped, and the whole
                // operation is dropped.
                if (parameters is null)
                {
                    logger.WarnFormat("Parameter is null. Operation: {0}",
                            src.FullName());
                    continue;
                }

                foreach (var param in parameters)
                {
                    op.AddParameter(param);
                }

                this.operations.Add(op);
            }
        }

        private void BuildTerms()
        {
            var nativeTerms = NativeModel.SchemaElements.OfType<IEdmTerm>();
            foreach (var src in nativeTerms)
            {
                var type = BuildTypeReference(src.Type);
                if (type is null)
                {
                    logger.WarnFormat("Type ref is null. Operation: {0}",
                        src.FullName());
                }
                else
                {
                    // Unlike other elements, terms keep their source namespace and name unchanged;
                    // only the type reference is translated.
                    this.terms.Add(new EdmTerm(src.Namespace, src.Name, type, src.AppliesTo, src.DefaultValue));
                }
            }
        }

        private void CollectAnnotations()
        {
            var annotations = new List<IEdmVocabularyAnnotation>();
            foreach (var annotation in NativeModel.VocabularyAnnotations)
            {
                // Each source annotation is re-pointed at the matching target element; annotations
                // whose target cannot be matched are logged and dropped.
                var annotatableTarget = ResolveAnnotationTarget(annotation.Target);
                if (annotatableTarget is null)
                {
                    logger.Warn($"EXO target {annotation.Target} is not found");
                    continue;
                }

                // The term and value are reused from the source; only the target changes.
                annotations.Add(new EdmVocabularyAnnotation(annotatableTarget, annotation.Term, annotation.Value));
            }

            CollectCustomQueries(annotations);
            CollectReadonlyProperties(annotations);
        }

        private void CopyProperty(
            IEdmProperty srcProperty,
            EdmStructuredType targetType)
        {
            IEdmProperty targetProperty;
            // Any property that is not structural is treated as a navigation property and cast
            // accordingly.
            if (srcProperty.PropertyKind == EdmPropertyKind.Structural)
            {
                targetProperty = BuildStructuralProperty((IEdmStructuralProperty)srcProperty, targetType);
            }
            else
            {
                targetProperty = BuildNavigationProperty((IEdmNavigationProperty)srcProperty, targetType);
            }

            // Null means the property's type could not be mapped; the builder has already logged
            // it.
            if (targetProperty is null)
            {
                return;
            }

            // Two source properties whose names camelize to the same name collide here; the one
            // copied first is kept and the later one is skipped with a warning.
            var existingProperty = targetType.FindProperty(targetProperty.Name);
            if (existingProperty is not null)
            {
                logger.Warn("Property is already defined. Property: " + srcProperty.Name + " Type: " + targetType.FullTypeName());
                return;
            }

            targetType.AddProperty(targetProperty);
        }

        private IEdmStructuralProperty BuildStructuralProperty(
            IEdmStructuralProperty property,
            IEdmStructuredType tgtType)
        {
            var propType = BuildTypeReference(property.Type);
            if (propType is null)
            {
                logger.WarnFormat("Type ref is null. Property: {0}", property.Name);
                return null;
            }
            // Source nullability and facets are not carried over; BuildTypeReference always makes
            // the reference nullable.
            return new EdmStructuralProperty(tgtType, property.Name.Camelize(), propType);
        }

        private IEdmNavigationProperty BuildNavigationProperty(
            IEdmNavigationProperty property,
            IEdmStructuredType tgtType)
        {
            // Both single and collection navigation types are reduced to their element type before
            // lookup. The lookup throws if the target type was never mapped.
            var tgtPropertyType = structuredTypes[property.Type.Definition.AsElementType() as IEdmStructuredType];
            var propertyInfo = new EdmNavigationPropertyInfo
            {
                Name = property.Name.Camelize(),
                ContainsTarget = property.ContainsTarget,
                TargetMultiplicity = property.TargetMultiplicity(),
                Target = (IEdmEntityType)tgtPropertyType,
                OnDelete = property.OnDelete,
                DependentProperties = property.DependentProperties()?.Select(
                    a => BuildStructuralProperty(a, structuredTypes[a.DeclaringType])).ToArray(),
                PrincipalProperties = property.PrincipalProperties()?.Select(
                    a => BuildStructuralProperty(a, structuredTypes[a.DeclaringType])).ToArray(),
            };

            return EdmNavigationProperty.CreateNavigationProperty(tgtType, propertyInfo);
        }

        private IEdmTypeReference BuildTypeReference(IEdmTypeReference srcRef)
        {
            // Collection-ness is recorded first so that the element type can be mapped and then
            // wrapped back. For example, Collection(Edm.String) maps to a nullable string
            // reference inside a collection type reference.
            var isCol = EdmTypeSemantics.IsCollection(srcRef);
            var elementType = srcRef.Definition.AsElementType();
            IEdmTypeReference tgtRef = null;

            switch (elementType.TypeKind)
            {
                case EdmTypeKind.Primitive:
                    // Primitive types are shared by all models, so the source primitive definition
                    // is reused directly.
                    tgtRef = new EdmPrimitiveTypeReference((IEdmPrimitiveType)elementType, isNullable: true);
                    break;

                case EdmTypeKind.Enum:
                    // Enum, complex and entity types are swapped for their target counterparts
                    // through the dictionaries filled earlier in Read.
                    tgtRef = new EdmEnumTypeReference(enumTypes[elementType as IEdmEnumType], isNullable: true);
                    break;

                case EdmTypeKind.Complex:
                    tgtRef = new EdmComplexTypeReference(
                        (IEdmComplexType)structuredTypes[(IEdmStructuredType)(elementType as IEdmComplexType)],
                        isNullable: true);
                    break;

                case EdmTypeKind.Entity:
                    tgtRef = new EdmEntityTypeReference(
                        (IEdmEntityType)structuredTypes[(IEdmStructuredType)(elementType as IEdmEntityType)],
                        isNullable: true);
                    break;
            }

            // Any other kind, such as a type definition, leaves tgtRef null. Callers then drop the
            // property, parameter, term or operation that needed it.
            if (tgtRef is null)
            {
                logger.WarnFormat("Unsupported property type kind {0}", elementType.TypeKind);
                return null;
            }

            if (isCol)
            {
                tgtRef = new EdmCollectionTypeReference(new EdmCollectionType(tgtRef));
            }
            return tgtRef;
        }

        private IEnumerable<IEdmOperationParameter> BuildParameters(
            IEnumerable<IEdmOperationParameter> srcParameters,
            IEdmOperation declaredOperation,
            IEdmEntityType bindType)
        {
            var parameters = new List<IEdmOperationParameter>();
            if (bindType is not null)
            {
                // The synthetic binding parameter is always first and is named bindingParameter,
                // ahead of the translated source parameters.
                parameters.Add(new EdmOperationParameter(
                    declaredOperation,
                    "bindingParameter",
                    new EdmEntityTypeReference(bindType, isNullable: true)));
            }

            foreach (var srcParam in srcParameters)
            {
                var tgtParamRef = BuildTypeReference(srcParam.Type);
                if (tgtParamRef is null)
                {
                    logger.WarnFormat("Type ref is null. Parameter: {0} Operation: {1}",
                        srcParam.Name, srcParam.DeclaringOperation.FullName());
                    // One unmappable parameter makes the result null, so the caller discards the
                    // whole operation rather than emitting a partial signature.
                    return null;
                }

                var edmParam = new EdmOperationParameter(declaredOperation, srcParam.Name, tgtParamRef);
                parameters.Add(edmParam);
            }

            return parameters;
        }

        private IEdmVocabularyAnnotatable ResolveAnnotationTarget(IEdmVocabularyAnnotatable target)
        {
            // Enum and structured types resolve through the dictionaries; TryGetValue leaves the
            // result null when no mapping exists.
            if (target is IEdmEnumType)
            {
                this.enumTypes.TryGetValue((IEdmEnumType)target, out var resolvedEnumType);
                return resolvedEnumType;
            }

            if (target is IEdmEntityType || target is IEdmComplexType)
            {
                this.structuredTypes.TryGetValue((IEdmStructuredType)target, out var resolvedType);
                return resolvedType as IEdmVocabularyAnnotatable;
            }

            if (target is IEdmNavigationProperty)
            {
                var navigationProperty = (IEdmNavigationProperty)target;

                if (!structuredTypes.TryGetValue(navigationProperty.DeclaringType, out var resolvedParentType))
                {
                    return null;
                }

                // Properties are matched by name, ignoring case, among those declared directly on
                // the mapped parent type. Case-insensitivity lets a source name match its
                // camelized target name.
                return resolvedParentType.DeclaredNavigationProperties()
                    .FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Name, navigationProperty.Name));
            }

            if (target is IEdmStructuralProperty)
            {
                var property = (IEdmStructuralProperty)target;

                if (!structuredTypes.TryGetValue(property.DeclaringType, out var resolvedParentType))
                {
                    return null;
                }

                return resolvedParentType.DeclaredProperties
                    .FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Name, property.Name));
            }

            if (target is IEdmOperation)
            {
                var operation = (IEdmOperation)target;
                var name = operation.FullName();
                var returnTypeFullName = operation.ReturnType?.FullName();

                // Source parameters are grouped by name so that each target parameter can be
                // paired by name with its source type.
                var parameters = operation.Parameters.ToLookup(a => a.Name);

                var resolvedOperations = this.operations
                    .Where(a =>
                    {
                        // A target operation matches only if kind, bound flag, full name, return
                        // type name and parameter count agree, each compared case-insensitively
                        // where textual. Every target parameter must also have exactly one source
                        // parameter of the same name whose type full name matches.
                        if (a.SchemaElementKind == operation.SchemaElementKind
                            && a.IsBound == operation.IsBound
                            && StringComparer.OrdinalIgnoreCase.Equals(a.FullName(), name)
                            && StringComparer.OrdinalIgnoreCase.Equals(a.ReturnType?.FullName(), returnTypeFullName)
                            && a.Parameters.Count() == parameters.Count
                            && a.Parameters.All(
                                __ =>
                                {
                                    var paramType = parameters[__.Name].ToList();
                                    if (paramType.Count != 1)
                                    {
                                        return false;
                                    }

                                    return StringComparer.OrdinalIgnoreCase.Equals(__.Type?.FullName(), paramType[0].Type?.FullName());
                                }))
                        {
                            return true;
                        }

                        return false;
                    })
                    .ToList();

                // Zero or several candidates both count as unresolved, so an ambiguous overload
                // never receives the annotation.
                if (resolvedOperations.Count != 1)
                {
                    return null;
                }
                return resolvedOperations[0];
            }

            // Targets of any other kind, such as entity sets or terms, are not resolved.
            return null;
        }

        private void AddContainerElements(EdmEntityType targetType)
        {
            foreach (var element in NativeModel.EntityContainer.Elements)
            {
                IEdmStructuredType resolvedType = null;
                var multiplicity = EdmMultiplicity.Many;

                if (element.ContainerElementKind == EdmContainerElementKind.EntitySet)
                {
                    var entitySet = (IEdmEntitySet)element;
                    // An entity set's type is a collection, so its element type is used for the
                    // lookup.
                    structuredTypes.TryGetValue(entitySet.Type.AsElementType() as IEdmStructuredType, out resolvedType);
                }
                else if (element.ContainerElementKind == EdmContainerElementKind.Singleton)
                {
                    var entitySet = (IEdmSingleton)element;
                    // A singleton's type is the entity type itself; its navigation property allows
                    // at most one target instead of many.
                    structuredTypes.TryGetValue(entitySet.Type as IEdmStructuredType, out resolvedType);
                    multiplicity = EdmMultiplicity.ZeroOrOne;
                }
                else
                {
                    // Kinds other than entity sets and singletons, such as function imports, are
                    // skipped with a warning.
                    logger.WarnFormat("containerElement kind is not supported. Element: {0} Kind: {1}",
                        element.Name, element.ContainerElementKind);
                    continue;
                }

                if (resolvedType is IEdmEntityType entityType)
                {
                    var targetNavProp = new EdmNavigationPropertyInfo
                    {
                        Name = element.Name.Camelize(),
                        ContainsTarget = false,
                        TargetMultiplicity = multiplicity,
                        Target = entityType,
                    };
                    // No duplicate-name check is made here, unlike CopyProperty.
                    targetType.AddProperty(EdmNavigationProperty.CreateNavigationProperty(targetType, targetNavProp));
                }
                else
                {
                    logger.WarnFormat("Type for containerElement is not found. Element: {0}",
                        element.Name);
                }
            }
        }

        private void CollectReadonlyProperties(IEnumerable<IEdmVocabularyAnnotation> annotations)
        {
            foreach (var annotation in annotations)
            {
                // Only UpdateRestrictions annotations on structured types count; the term name is
                // compared case-insensitively.
                if (annotation.Target is not IEdmStructuredType
                    || !annotation.Term.FullName().Equals("Org.OData.Capabilities.V1.UpdateRestrictions", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (annotation.GetSchemaAnnotationValue() is not GraphObject graphObj)
                {
                    continue;
                }

                var properties = graphObj.Get<IEnumerable<string>>("NonUpdatableProperties");
                if (properties is null)
                {
                    // A restriction with no NonUpdatableProperties list is skipped; later
                    // annotations are still examined.
                    continue;
                }

                foreach (var prop in properties)
                {
                    // Listed names are camelized and looked up on the target type; names that
                    // match no property are ignored.
                    var entityProp = ((IEdmStructuredType)annotation.Target).FindProperty(prop.Camelize());
                    if (entityProp is null)
                    {
                        continue;
                    }

                    if (!readonlyProps.TryGetValue((IEdmStructuredType)annotation.Target, out var hashSet))
                    {
                        // The set ignores case, and it stores the property's actual target name
                        // rather than the listed name.
                        hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // The key is the target type, because annotations were already re-pointed
                        // by CollectAnnotations.
                        readonlyProps.TryAdd((IEdmStructuredType)annotation.Target, hashSet);
                    }
                    hashSet.Add(entityProp.Name);
                }
            }
        }

        private void CollectCustomQueries(IEnumerable<IEdmVocabularyAnnotation> annotations)
        {
            // This term name comparison is case-sensitive, unlike the one used for readonly
            // properties.
            var terms = annotations.Where(a => a.Term.FullName() == "Org.OData.Capabilities.V1.CustomQueryOptions");
            foreach (var annotation in terms)
            {
                // Only entity types collect custom queries; annotations on complex types or
                // properties are ignored.
                if (annotation.Target is not IEdmEntityType)
                {
                    continue;
                }

                // A value that is not a list of objects is skipped; later annotations are still
                // examined.
                if (annotation.GetSchemaAnnotationValue() is not IEnumerable<GraphObject> customQueriesGraph)
                {
                    continue;
                }

                foreach (var query in customQueriesGraph)
                {
                    // Each query object contributes its name; objects with a null or empty name
                    // are skipped.
                    var name = query.GetName();
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    if (!this.customQueries.TryGetValue((IEdmStructuredType)annotation.Target, out var hashSet))
                    {
                        // This set uses the default comparer, so query names differing only in
                        // case are stored separately.
                        hashSet = new HashSet<string>();
                        this.customQueries.Add((IEdmStructuredType)annotation.Target, hashSet);
                    }
                    hashSet.Add(name);
                }
            }
        }
    }
}

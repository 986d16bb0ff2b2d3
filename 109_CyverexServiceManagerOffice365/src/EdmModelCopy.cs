/*
 * Rebuilds the types, operations, terms and annotations of a source OData EDM model as fresh Edm
 * objects that can be added to another EdmModel, rooting the copied entity hierarchies under a
 * caller-supplied entity type when one is given. CopyFrom runs the build steps in a fixed order:
 * enums, entity and complex type shells, properties, operations, terms and finally annotations.
 * The order matters because each later step looks up copies made by earlier ones in the name-keyed
 * dictionaries and lists held by the instance. Type references are rewritten to point at those
 * copies, and anything that cannot be mapped is logged and dropped. MergeTo then pushes the
 * collected schema elements into a target model and hands the copied annotations to a collector.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TypeKind = Microsoft.OData.Edm.EdmTypeKind;

namespace Cyverex.ServiceManager.Office365
{
    /// <summary>
    /// Holds the state of a single copy; instances come only from CopyFrom, since the constructor
    /// is private.
    /// </summary>
    internal class EdmModelCopy
    {
        private readonly ILog logger;
        private readonly IEdmModel srcModel;
        /// <summary>
        /// Holds both entity and complex copies, keyed by full type name without regard to case.
        /// Two source types whose names differ only in case make Add throw ArgumentException.
        /// Because both kinds share this map, lookups cast the result to the kind they need.
        /// </summary>
        private readonly Dictionary<string, IEdmStructuredType> structuredTypes = new Dictionary<string, IEdmStructuredType>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled before any type reference is built, so enum-typed properties, parameters and
        /// terms can find their copies.
        /// </summary>
        private readonly Dictionary<string, IEdmEnumType> enumTypes = new Dictionary<string, IEdmEnumType>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Copied actions and functions, with their parameters already attached.
        /// ResolveAnnotationTarget also searches this list to map operation annotations.
        /// </summary>
        private readonly List<IEdmOperation> operations = new List<IEdmOperation>();
        private readonly List<IEdmTerm> terms = new List<IEdmTerm>();
        /// <summary>
        /// Never added to a model directly; MergeTo hands each one to the collector instead.
        /// </summary>
        private readonly List<IEdmVocabularyAnnotation> annotations = new List<IEdmVocabularyAnnotation>();

        private EdmModelCopy(ILog logger, IEdmModel srcModel)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));
            EnsureArg.IsNotNull(srcModel, nameof(srcModel));

            this.logger = logger;
            this.srcModel = srcModel;
        }

        /// <summary>
        /// Each step needs the earlier ones. BuildProperties and BuildTypeReference use the
        /// structuredTypes and enumTypes indexers, which throw KeyNotFoundException if the shells
        /// were not built first. BuildAnnotations matches operation targets against the already
        /// filled operations list.
        /// </summary>
        internal static EdmModelCopy CopyFrom(ILog logger, IEdmModel model, IEdmEntityType baseType)
        {
            var result = new EdmModelCopy(logger, model);
            result.BuildEnumTypes();
            // A null parent selects the source entity types that have no base type. Their copies
            // derive from baseType, so every copied entity chain hangs under it.
            result.BuildEntityTypeRecursive(null, baseType);
            // Complex roots get a null new base, so copied complex hierarchies stay free-standing.
            result.BuildComplexTypeRecursive(null, null);
            result.BuildProperties(baseType);
            result.BuildOperations();
            result.BuildTerms();
            result.BuildAnnotations();

            return result;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy. Changes made through it affect what MergeTo
        /// later adds.
        /// </summary>
        internal IDictionary<string, IEdmStructuredType> StructuredTypes => structuredTypes;

        internal void MergeTo(EdmModel model, IAnnotationCollector collector)
        {
            model.AddElements(enumTypes.Values);
            // The filter is needed because the dictionary values are typed as IEdmStructuredType,
            // while AddElements takes schema elements.
            model.AddElements(structuredTypes.Values.OfType<IEdmSchemaElement>());
            model.AddElements(operations);
            model.AddElements(terms);

            foreach (var item in annotations)
            {
                // Every annotation is passed with the same string and number arguments.
                collector.AddAnnotation(item, "MsGraph", 1000);
            }
        }

        private void BuildEnumTypes()
        {
            // The underlying type, the flags setting and each member's value are carried over
            // unchanged; only the enum objects are new.
            foreach (var item in srcModel.SchemaElements.Where(c => c.SchemaElementKind == EdmSchemaElementKind.TypeDefinition).OfType<IEdmEnumType>())
            {
                var tgtType = new EdmEnumType(item.Namespace, item.Name, item.UnderlyingType, item.IsFlags);

                foreach (var member in item.Members)
                {
                    tgtType.AddMember(new EdmEnumMember(tgtType, member.Name, member.Value));
                }

                // Throws ArgumentException if a second enum has the same full name, compared
                // without regard to case.
                enumTypes.Add(tgtType.FullName(), tgtType);
            }
        }

        /// <summary>
        /// Walks the source hierarchy depth-first. For each source type whose base is the given
        /// source type, it creates a copy deriving from newBaseType, registers it, then recurses
        /// with the pair (source type, its copy). Example: source A with no base and B deriving
        /// from A, with caller root R, give A' deriving from R, then B' deriving from A'.
        /// </summary>
        private void BuildEntityTypeRecursive(
            IEdmEntityType baseType,
            IEdmEntityType newBaseType)
        {
            foreach (var item in GetInheritors(baseType))
            {
                // The copy is always open, whatever the source type declares; abstractness and
                // stream support are kept.
                var entityType = new EdmEntityType(
                    item.Namespace,
                    item.Name,
                    newBaseType,
                    item.IsAbstract,
                    isOpen: true,
                    item.HasStream);

                structuredTypes.Add(entityType.FullName(), entityType);
                BuildEntityTypeRecursive(item, entityType);
            }
        }

        /// <summary>
        /// Same walk as for entity types, but source openness is kept and root copies have no base.
        /// </summary>
        private void BuildComplexTypeRecursive(
            IEdmComplexType baseType,
            IEdmComplexType newBaseType)
        {
            foreach (var item in GetInheritors(baseType))
            {
                var entityType = new EdmComplexType(
                    item.Namespace,
                    item.Name,
                    newBaseType,
                    item.IsAbstract,
                    item.IsOpen);

                structuredTypes.Add(entityType.FullName(), entityType);
                BuildComplexTypeRecursive(item, entityType);
            }
        }

        /// <summary>
        /// Runs only after all shells exist, because properties reference copied types. Only
        /// declared properties are copied; inherited ones reach each copy through its copied base
        /// chain.
        /// </summary>
        private void BuildProperties(IEdmEntityType rootBaseType)
        {
            // Null when no root type was given. Properties() includes the root's inherited
            // properties, and the lookup matches names exactly.
            var rootProperties = rootBaseType?.Properties().ToLookup(c => c.Name);

            foreach (var item in srcModel.SchemaElements.Where(c => c.SchemaElementKind == EdmSchemaElementKind.TypeDefinition).OfType<IEdmStructuredType>())
            {
                // Throws KeyNotFoundException for a source structured type that neither walk
                // reached, such as one whose base type lies outside the source model.
                var tgtType = (EdmStructuredType)structuredTypes[item.FullTypeName()];

                // For entity types only, a declared property whose name already exists on the root
                // type is skipped with a warning. Example: if the root has "id", a source "id" is
                // dropped rather than redeclared below it.
                if (tgtType.TypeKind == TypeKind.Entity && rootProperties != null)
                {
                    foreach (var property in item.DeclaredProperties)
                    {
                        if (rootProperties.Contains(property.Name))
                        {
                            logger.WarnFormat("Property inheritance conflict. Property: {0} Type: {1}", property.Name, tgtType.FullTypeName());
                            continue;
                        }

                        var tgtProperty = BuildProperty(property, tgtType);

                        if (tgtProperty != null)
                        {
                            tgtType.AddProperty(tgtProperty);
                        }
                        else
                        {
                            logger.WarnFormat("Unable create property: {0}", property.Name);
                        }
                    }
                }
                else
                {
                    // Complex types, and entity types when no root type was given, keep every
                    // declared property that can be built.
                    foreach (var property in item.DeclaredProperties)
                    {
                        var tgtProperty = BuildProperty(property, tgtType);

                        if (tgtProperty != null)
                        {
                            tgtType.AddProperty(tgtProperty);
                        }
                        else
                        {
                            logger.WarnFormat("Unable create property: {0}", property.Name);
                        }
                    }
                }
            }
        }

        private void BuildOperations()
        {
            foreach (var item in srcModel.SchemaElements.Where(c => c.SchemaElementKind == EdmSchemaElementKind.Action || c.SchemaElementKind == EdmSchemaElementKind.Function).OfType<IEdmOperation>())
            {
                EdmOperation tgtOperation = null;
                IEdmTypeReference returnType = null;

                // An operation with no return type passes through with a null return; only a
                // return type that cannot be mapped drops the operation.
                if (item.ReturnType != null)
                {
                    returnType = BuildTypeReference(item.ReturnType);

                    if (returnType == null)
                    {
                        logger.WarnFormat("Type ref is null. Operation: {0}", item.FullName());
                        continue;
                    }
                }

                if (item.SchemaElementKind == EdmSchemaElementKind.Action)
                {
                    var operation = (IEdmAction)item;

                    tgtOperation = new EdmAction(
                        operation.Namespace,
                        operation.Name,
                        returnType,
                        operation.IsBound,
                        operation.EntitySetPath);
                }
                else if (item.SchemaElementKind == EdmSchemaElementKind.Function)
                {
                    var operation = (IEdmFunction)item;

                    tgtOperation = new EdmFunction(
                        operation.Namespace,
                        operation.Name,
                        returnType,
                        operation.IsBound,
                        operation.EntitySetPath,
                        operation.IsComposable);
                }

                if (tgtOperation != null)
                {
                    // Parameters are built after the operation exists because each copied
                    // parameter references its declaring copy. One failed parameter drops the
                    // whole operation, so no operation is added with only some of its parameters.
                    var parameters = BuildParameters(item.Parameters, tgtOperation);

                    if (parameters != null)
                    {
                        foreach (var parameter in parameters)
                        {
                            tgtOperation.AddParameter(parameter);
                        }

                        operations.Add(tgtOperation);
                    }
                    else
                    {
                        logger.WarnFormat("Parameter is null. Operation: {0}", item.FullName());
                    }
                }
            }
        }

        private void BuildTerms()
        {
            // The term type is mapped like a property type; AppliesTo and DefaultValue are passed
            // through from the source term.
            foreach (var item in srcModel.SchemaElements.Where(c => c.SchemaElementKind == EdmSchemaElementKind.Term).OfType<IEdmTerm>())
            {
                var termType = BuildTypeReference(item.Type);

                if (termType == null)
                {
                    logger.WarnFormat("Type ref is null. Operation: {0}", item.FullName());
                    continue;
                }

                terms.Add(new EdmTerm(item.Namespace, item.Name, termType, item.AppliesTo, item.DefaultValue));
            }
        }

        private void BuildAnnotations()
        {
            // Only annotations whose target maps to a copy are kept. The term and value objects
            // are reused from the source annotation, and only the target is replaced.
            foreach (var item in srcModel.VocabularyAnnotations)
            {
                var target = ResolveAnnotationTarget(item.Target);

                if (target != null)
                {
                    var annotation = new EdmVocabularyAnnotation(target, item.Term, item.Value);
                    annotations.Add(annotation);
                }
            }
        }

        /// <summary>
        /// BaseType is compared by reference, and a null parent yields the root types. Each call
        /// rescans all schema elements, so the recursive walks cost grows roughly with the square
        /// of the type count.
        /// </summary>
        private List<IEdmEntityType> GetInheritors(IEdmEntityType parent) => srcModel.SchemaElements
            .Where(c => c.SchemaElementKind == EdmSchemaElementKind.TypeDefinition).OfType<IEdmEntityType>()
            .Where(c => c.BaseType == parent).ToList();

        private List<IEdmComplexType> GetInheritors(IEdmComplexType parent) => srcModel.SchemaElements
            .Where(c => c.SchemaElementKind == EdmSchemaElementKind.TypeDefinition).OfType<IEdmComplexType>()
            .Where(c => c.BaseType == parent).ToList();

        /// <summary>
        /// Property kinds other than structural and navigation throw NotSupportedException, and
        /// nothing in this class catches it, so it propagates out of CopyFrom.
        /// </summary>
        private IEdmProperty BuildProperty(
            IEdmProperty srcProperty,
            IEdmStructuredType tgtType)
        {
            switch (srcProperty.PropertyKind)
            {
                case EdmPropertyKind.Structural:
                    return BuildStructuralProperty((IEdmStructuralProperty)srcProperty, tgtType);
                case EdmPropertyKind.Navigation:
                    return BuildNavigationProperty((IEdmNavigationProperty)srcProperty, tgtType);
                default:
                    throw new NotSupportedException(srcProperty.PropertyKind.ToString());
            }
        }

        /// <summary>
        /// Returns null when the property type cannot be mapped; the callers log the failure and
        /// skip the property.
        /// </summary>
        private IEdmStructuralProperty BuildStructuralProperty(
            IEdmStructuralProperty property,
            IEdmStructuredType tgtType)
        {
            var tgtRef = BuildTypeReference(property.Type);

            if (tgtRef == null)
            {
                logger.WarnFormat("Type ref is null. Property: {0}", property.Name);
                return null;
            }

            return new EdmStructuralProperty(tgtType, property.Name, tgtRef);
        }

        private IEdmNavigationProperty BuildNavigationProperty(
            IEdmNavigationProperty property,
            IEdmStructuredType tgtType)
        {
            // The target is looked up by element type name, so a collection navigation to an
            // entity maps to that entity's copy. Throws KeyNotFoundException if the target entity
            // type was not copied.
            var tgtPrincipalEntityType = (IEdmEntityType)structuredTypes[property.Type.Definition.AsElementType().FullTypeName()];

            // Referential-constraint properties are rebuilt as new structural properties, each
            // declared on the copy of its own declaring type. A null list from the source stays
            // null.
            var tgtNavigationPropertyInfo = new EdmNavigationPropertyInfo()
            {
                Name = property.Name,
                ContainsTarget = property.ContainsTarget,
                TargetMultiplicity = property.TargetMultiplicity(),
                Target = tgtPrincipalEntityType,
                OnDelete = property.OnDelete,
                DependentProperties = property.DependentProperties()?
                    .Select(c => BuildStructuralProperty(c, structuredTypes[c.DeclaringType.FullTypeName()]))
                    .ToArray(),
                PrincipalProperties = property.PrincipalProperties()?
                    .Select(c => BuildStructuralProperty(c, structuredTypes[c.DeclaringType.FullTypeName()]))
                    .ToArray()
            };

            return EdmNavigationProperty.CreateNavigationProperty(tgtType, tgtNavigationPropertyInfo);
        }

        /// <summary>
        /// Unwraps a collection to its element type, maps that type to its copy, then rewraps it.
        /// Every result is nullable regardless of the source. Example: a non-nullable
        /// Collection(Edm.String) becomes a collection of nullable Edm.String.
        /// </summary>
        private IEdmTypeReference BuildTypeReference(IEdmTypeReference srcRef)
        {
            var collection = srcRef.IsCollection();

            var type = srcRef.Definition.AsElementType();

            IEdmTypeReference tgtRef = null;

            // Any other kind, such as a type definition or an untyped type, leaves tgtRef null and
            // is reported below.
            switch (type.TypeKind)
            {
                case TypeKind.Primitive:
                    tgtRef = new EdmPrimitiveTypeReference((IEdmPrimitiveType)type, isNullable: true);
                    break;
                case TypeKind.Enum:
                    tgtRef = new EdmEnumTypeReference(enumTypes[type.FullTypeName()], isNullable: true);
                    break;
                case TypeKind.Complex:
                    tgtRef = new EdmComplexTypeReference(structuredTypes[type.FullTypeName()] as IEdmComplexType, isNullable: true);
                    break;
                case TypeKind.Entity:
                    tgtRef = new EdmEntityTypeReference(structuredTypes[type.FullTypeName()] as IEdmEntityType, isNullable: true);
                    break;
            }

            if (tgtRef == null)
            {
                logger.WarnFormat("Unsupported property type kind {0}", type.TypeKind);
                return null;
            }

            if (collection)
            {
                tgtRef = new EdmCollectionTypeReference(new EdmCollectionType(tgtRef));
            }

            return tgtRef;
        }

        /// <summary>
        /// Returns null as soon as one parameter cannot be mapped, discarding those already built;
        /// BuildOperations then drops the operation.
        /// </summary>
        private IEnumerable<IEdmOperationParameter> BuildParameters(
          IEnumerable<IEdmOperationParameter> srcParameters,
          IEdmOperation declaredOperation)
        {
            var tgtParameters = new List<IEdmOperationParameter>();

            foreach (var item in srcParameters)
            {
                var tgtRef = BuildTypeReference(item.Type);

                if (tgtRef == null)
                {
                    logger.WarnFormat("Type ref is null. Parameter: {0} Operation: {1}", item.Name, item.DeclaringOperation.FullName());
                    return null;
                }

                var tgtParameter = new EdmOperationParameter(declaredOperation, item.Name, tgtRef);
                tgtParameters.Add(tgtParameter);
            }

            return tgtParameters;
        }

        /// <summary>
        /// Maps an element of the source model to its copy, or returns null when there is none.
        /// Each branch returns directly, so the type checks run in the order written.
        /// </summary>
        private IEdmVocabularyAnnotatable ResolveAnnotationTarget(IEdmVocabularyAnnotatable target)
        {
            if (target is IEdmEntityType)
            {
                structuredTypes.TryGetValue(((IEdmEntityType)target).FullName(), out var result);
                return result as IEdmVocabularyAnnotatable;
            }
            else if (target is IEdmComplexType)
            {
                structuredTypes.TryGetValue(((IEdmComplexType)target).FullName(), out var result);
                return result as IEdmVocabularyAnnotatable;
            }
            else if (target is IEdmEnumType)
            {
                enumTypes.TryGetValue(((IEdmEnumType)target).FullName(), out var result);
                return result as IEdmVocabularyAnnotatable;
            }
            else if (target is IEdmNavigationProperty)
            {
                var navigationProperty = (IEdmNavigationProperty)target;

                // Properties are resolved through the copy of their declaring type, then by name
                // among its declared members, ignoring case.
                if (!structuredTypes.TryGetValue(navigationProperty.DeclaringType.FullTypeName(), out var declaringType))
                    return null;

                return declaringType.DeclaredNavigationProperties()
                    .FirstOrDefault(c => StringComparer.OrdinalIgnoreCase.Equals(c.Name, navigationProperty.Name));
            }
            else if (target is IEdmStructuralProperty)
            {
                var property = (IEdmStructuralProperty)target;

                if (!structuredTypes.TryGetValue(property.DeclaringType.FullTypeName(), out var declaringType))
                    return null;

                return declaringType.DeclaredProperties
                        .FirstOrDefault(c => StringComparer.OrdinalIgnoreCase.Equals(c.Name, property.Name));
            }
            else if (target is IEdmOperation)
            {
                // Operations can be overloaded under one name, so a copy matches only if it agrees
                // on kind, binding, full name, return type name, parameter count and each
                // parameter's type name.
                var operation = (IEdmOperation)target;

                var name = operation.FullName();
                var returnTypeFullName = operation.ReturnType?.FullName();

                var parameters = operation.Parameters.ToLookup(c => c.Name);

                var matches = operations.Where(c =>
                    c.SchemaElementKind == operation.SchemaElementKind &&
                    c.IsBound == operation.IsBound &&
                    StringComparer.OrdinalIgnoreCase.Equals(c.FullName(), name) &&
                    StringComparer.OrdinalIgnoreCase.Equals(c.ReturnType?.FullName(), returnTypeFullName) &&
                    c.Parameters.Count() == parameters.Count &&
                    c.Parameters.All(__ =>
                    {
                        // Source parameters are looked up by exact name. A copied parameter whose
                        // name is missing from the source, or appears there more than once, rules
                        // that candidate out.
                        if (parameters[__.Name].ToList() is var result && result.Count != 1)
                            return false;

                        return StringComparer.OrdinalIgnoreCase.Equals(__.Type?.FullName(), result[0].Type?.FullName());
                    })).ToList();

                // No match, or more than one, resolves to null, and the annotation is dropped.
                if (matches.Count != 1)
                    return null;

                return matches[0];
            }
            else if (target is IEdmEnumMember)
            {
                // Enum member annotations are never carried over; they are only logged at debug
                // level.
                var member = (IEdmEnumMember)target;

                logger.Debug($"Graph enum member annotation {member.Name} : {member.Value}");

                return null;
            }
            else
            {
                // Any other target kind is logged with its location and dropped.
                logger.Warn($"Graph target {target} is not found. Location: {target.Location()}");
                return null;
            }
        }
    }
}

/*
 * Turns OData EDM model elements (structured types, enum types, operations, properties) and
 * grouped collected annotations into the service manager's schema model objects. Every id is
 * produced by the injected id generator, so ids on different outputs match whenever the generator
 * gets the same input. Properties are built per implementing type and sorted by name. Annotations
 * are grouped and produced lazily, and their target ids are resolved against a runtime schema
 * passed in by the caller. Failures to resolve a target are logged as warnings and leave the id
 * null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Extensions;

using log4net;

using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

using schemaAnno = Cyverex.ServiceManager.Schema.Contracts.Models.Schema.schemaAnnotation;

namespace Cyverex.ServiceManager.Schema
{
    /// <summary>
    /// The SchemaElementConverter is used to convert Edm-elements into
    /// Schema elements.
    /// </summary>
    public class SchemaElementConverter : ISchemaElementConverter
    {
        /// <summary>
        /// Receives warnings when an annotation's target id or target type id cannot be resolved.
        /// </summary>
        readonly ILog logger;
        /// <summary>
        /// Single source of every id this class emits, so type, property and annotation ids agree
        /// with each other.
        /// </summary>
        readonly ISchemaIdGenerator idGenerator;

        /// <summary>
        /// Initializes a new instance of the SchemaElementConverter class.
        /// </summary>
        /// <param name="annotationCollector"> The annotation collector.</param>
        /// <param name="idGenerator"> Service for id generation</param>
        /// <param name="schemaComparer"> The schema comparer.</param>
        /// <param name="termStore"> Service for persistent termstore access</param>
        /// <param name="logger"> Writer for log entries</param>
        public SchemaElementConverter(IAnnotationCollector annotationCollector, ISchemaIdGenerator idGenerator, ISchemaComparer schemaComparer, ITermStore termStore, ILog logger)
        {
            // Only the logger and id generator are kept; the other constructor arguments are not
            // stored.
            this.logger = logger;
            this.idGenerator = idGenerator;
        }

        /// <summary>
        /// Conevrsts the edm type into structured type.
        /// </summary>
        /// <param name="stype">The EDM type.</param>
        /// <returns>The generated instance.</returns>
        public Cyverex.ServiceManager.Schema.Contracts.Models.Schema.structuredType BuildStructuredType(IEdmStructuredType stype)
        {
            // The input must also implement IEdmSchemaType, because name and namespace are read
            // from this cast; if it does not, the cast yields null and reading Name throws.
            IEdmSchemaType edmType = stype as IEdmSchemaType;

            // The base type id comes from the same generator call as the type's own id, so it
            // matches the id of the base type's own converted record; isEntity is true only for
            // entity types, not complex types.
            Cyverex.ServiceManager.Schema.Contracts.Models.Schema.structuredType target = new Cyverex.ServiceManager.Schema.Contracts.Models.Schema.structuredType()
            {
                id = this.idGenerator.CreateStructTypeId(stype),
                baseTypeId = stype.BaseType != null ? this.idGenerator.CreateStructTypeId(stype.BaseType) : null,
                name = edmType.Name,
                @namespace = edmType.Namespace,
                isOpen = stype.IsOpen,
                isAbstract = stype.IsAbstract,
                isEntity = stype is IEdmEntityType
            };

            return target;
        }

        /// <summary>
        /// Converts the EDM Enum type into and emum type.
        /// </summary>
        /// <param name="type">The EDM Enum type.</param>
        /// <returns>The EDM enum type instance.</returns>
        public Cyverex.ServiceManager.Schema.Contracts.Models.Schema.enumType BuildEnumType(IEdmEnumType type)
        {
            Cyverex.ServiceManager.Schema.Contracts.Models.Schema.enumType target = new Cyverex.ServiceManager.Schema.Contracts.Models.Schema.enumType()
            {
                id = this.idGenerator.CreateEnumTypeId(type),
                name = type.Name,
                @namespace = type.Namespace,
            };

            // Each member keeps the raw numeric value of its EDM member value, so flag
            // combinations and gaps in numbering pass through unchanged.
            target.members = type.Members.Select(item => new Contracts.Models.Schema.enumMember
            {
                name = item.Name,
                value = item.Value.Value
            }).ToArray();

            return target;
        }

        /// <summary>
        /// Converts the edm operation.
        /// </summary>
        /// <param name="operation">The EDM operation.</param>
        /// <returns>The instance of schemaOperationType.</returns>
        public Cyverex.ServiceManager.Schema.Contracts.Models.Schema.schemaOperation BuildOperationType(IEdmOperation operation)
        {
            // The operation's annotation target string is stored as its signature.
            string signature = operation.GetAnnotationTarget();

            // composable is true only for a concrete EdmFunction with IsComposable set. A
            // primitive return type gets its short qualified name, anything else its full name,
            // and a missing return type gives null. For a bound operation the first parameter is
            // the binding parameter: its type becomes bindingType and it is skipped from
            // parameters, so a bound function (bindingParameter, x) lists only x.
            Cyverex.ServiceManager.Schema.Contracts.Models.Schema.schemaOperation target = new Cyverex.ServiceManager.Schema.Contracts.Models.Schema.schemaOperation
            {
                id = this.idGenerator.CreateOperationId(operation),
                name = operation.Name,
                @namespace = operation.Namespace,
                bound = operation.IsBound,
                action = operation.SchemaElementKind == EdmSchemaElementKind.Action,
                composable = operation is EdmFunction function && function.IsComposable,
                signature = signature,
                returnType = operation.ReturnType?.IsPrimitive() == true ? operation.ReturnType?.ShortQualifiedName() : operation.ReturnType?.FullName(),
                bindingType = operation.IsBound ? operation.Parameters.FirstOrDefault()?.Type?.FullName() : null,
                parameters = operation.Parameters?.Skip(operation.IsBound ? 1 : 0).Select(item => new Contracts.Models.Schema.schemaOperationParameter
                {
                    name = item.Name,
                    type = item.Type?.FullName(),
                    optional = item is IEdmOptionalParameter
                }).ToArray()
            };

            // Parameters stay in declaration order; optional is set only for parameters
            // implementing IEdmOptionalParameter.
            return target;
        }

        /// <summary>
        /// Converts the collected annotations into schema annotations.
        /// </summary>
        /// <param name="collectAnnotations">The collected annotations.</param>
        /// <param name="runtimeSchema">The runtime schema.</param>
        /// <returns>The generated instance list.</returns>
        public IEnumerable<schemaAnno> BuildAnnotations(IEnumerable<CollectedAnnotation> collectAnnotations, ISchema runtimeSchema)
        {
            // Group annotations by Qualifier & Target
            foreach (IGrouping<string, CollectedAnnotation> group in collectAnnotations.GroupBy(a => a.GroupKey))
            {
                // The first annotation of a group supplies every shared field (namespace,
                // qualifier, target, kind, source, priority), so all members of a group are taken
                // to agree on these.
                CollectedAnnotation anno = group.First();

                // The method is an iterator, so none of this runs until the caller enumerates the
                // result, and the runtime schema must still be usable then. Operation annotations
                // take their target type from the runtime schema; every other kind is resolved
                // from the target string alone.
                schemaAnno target = new schemaAnno()
                {
                    id = this.idGenerator.Create(anno.TargetNamespace, group.Key),
                    qualifier = anno.Qualifier,
                    target = anno.Target,
                    targetId = GetTargetId(anno, runtimeSchema),
                    targetTypeId = anno.Kind == AnnotationKind.Operation ? GetOperationTargetTypeId(runtimeSchema, anno) : GetTargetTypeId(anno),
                    source = anno.Source,
                    priority = anno.Priority,
                    custom = false,
                    effective = false
                };

                // Each collected annotation in the group writes its term's value into the one
                // combined record, keyed by the term's value name.
                foreach (CollectedAnnotation item in group)
                {
                    target.IsNotNullValue(item.Term.ValueName);
                    target.Set(item.Term.ValueName, item.Value);
                }

                // Annotation kinds other than these four are still produced, but without an object
                // type set.
                if (anno.Kind == AnnotationKind.Property)
                {
                    target.SetObjectType("cyverex.graph.propertyAnnotation");
                }
                else if (anno.Kind == AnnotationKind.NavigationProperty)
                {
                    target.SetObjectType("cyverex.graph.navigationPropertyAnnotation");
                }
                else if (anno.Kind == AnnotationKind.Type)
                {
                    target.SetObjectType("cyverex.graph.typeAnnotation");
                }
                else if (anno.Kind == AnnotationKind.Operation)
                {
                    target.SetObjectType("cyverex.graph.operationAnnotation");
                }

                yield return target;
            }
        }

        /// <summary>
        /// Builds the structured properties.
        /// </summary>
        /// <param name="source">The source.</param>
        public Contracts.Models.Schema.structuralProperty[] BuildStructuredProps(IEdmStructuredType source)
        {
            // The implementing type's id and full name go into every property's id, name and
            // implementingTypeId.
            string implementingTypeId = idGenerator.CreateStructTypeId(source);
            string implementingTypeName = source.FullTypeName();

            // ConvertProperty returns null for unsupported property kinds; OfType drops those.
            // Sorting by name, which is "TypeName/PropertyName" with one shared prefix, orders by
            // property name, e.g. A/Name before A/Price.
            Contracts.Models.Schema.structuralProperty[] props = source.DeclaredStructuralProperties()
                .Select(item => this.ConvertProperty(item, implementingTypeName, implementingTypeId, item.DeclaringType != source))
                .OfType<Contracts.Models.Schema.structuralProperty>() // Filter out null entries
                .OrderBy(item => item.name)
                .ToArray();

            return props;
        }

        /// <summary>
        /// Initializes the navigation properties.
        /// </summary>
        /// <param name="source">The source.</param>
        public Contracts.Models.Schema.navigationProperty[] BuildNavigationProps(IEdmStructuredType source)
        {
            string implementingTypeId = idGenerator.CreateStructTypeId(source);
            string implementingTypeName = source.FullTypeName();

            // Same pipeline as BuildStructuredProps, but keeping only navigation property records.
            Contracts.Models.Schema.navigationProperty[] props = source.DeclaredNavigationProperties()
                .Select(item => this.ConvertProperty(item, implementingTypeName, implementingTypeId, item.DeclaringType != source))
                .OfType<Contracts.Models.Schema.navigationProperty>() // Filter out null entries
                .OrderBy(item => item.name)
                .ToArray();

            return props;
        }

        /// <summary>
        /// Converts the property.
        /// </summary>
        /// <param name="edmProperty">The EDM property.</param>
        /// <param name="implementingTypeName">Name of the implementing type.</param>
        /// <param name="implementingTypeId">The implementing type identifier.</param>
        /// <param name="derived">if set to <c>true</c> [derived].</param>
        /// <returns>The schemaProperty instance.</returns>
        Contracts.Models.Schema.schemaProperty ConvertProperty(IEdmProperty edmProperty, string implementingTypeName, string implementingTypeId, bool derived)
        {            
            // Navigation properties are tested first; anything that is neither navigation nor
            // structural stays null and is skipped by the callers.
            Contracts.Models.Schema.schemaProperty property = null;

            if (edmProperty is IEdmNavigationProperty nav)
            {
                property = new Contracts.Models.Schema.navigationProperty()
                {
                    containsTarget = nav.ContainsTarget
                };
            }
            else if (edmProperty is IEdmStructuralProperty structuredProp)
            {
                property = new Contracts.Models.Schema.structuralProperty()
                {
                    defaultValue = structuredProp.DefaultValueString
                };
            }

            if (property == null)
            {
                // Skip the property
                return null;
            }

            // edmType elementType
            IEdmType type = edmProperty.Type?.Definition.AsElementType();

            // For collection properties, the element type is used, so a collection of Edm.String
            // gets collection true and type "String".
            property.id = this.idGenerator.CreatePropertyId(edmProperty.Name, implementingTypeId);
            // The id is built from the implementing type, so the same inherited property read
            // through two derived types gets two ids, while declaringTypeId still points at the
            // declaring type.
            property.implementingypeId = implementingTypeId;
            property.declaringTypeId = this.idGenerator.CreateStructTypeId(edmProperty.DeclaringType);
            property.collection = edmProperty.Type.IsCollection();
            property.name = $"{implementingTypeName}/{edmProperty.Name}";
            // Primitive types keep only their short name, e.g. "String"; enum and structured types
            // keep their full namespace-qualified name.
            property.type = type.TypeKind == EdmTypeKind.Primitive ? (type as IEdmNamedElement)?.Name : type.FullTypeName();
            property.derived = derived;

            return property;
        }

        /// <summary>
        /// Gets the target identifier.
        /// </summary>
        /// <param name="annotation">The annotation.</param>
        /// <param name="runtimeSchema"> The runtime schema where target is located.</param>
        /// <returns>The target id.</returns>
        private string GetTargetId(CollectedAnnotation annotation, ISchema runtimeSchema)
        {
            // Stays null for annotation kinds not handled below, which is then logged.
            string targetId = null;

            if (annotation.Kind == AnnotationKind.Type)
            {
                // Type annotations hash the target string directly as a struct type name.
                targetId = idGenerator.CreateStructTypeId(annotation.Target);
            }
            else if (annotation.Kind == AnnotationKind.Property || annotation.Kind == AnnotationKind.NavigationProperty)
            {
                (string typeName, string propertyName) = annotation.Target.SplitPropertyTarget();

                // The runtime schema lookup yields the declaring type of the property, so the id
                // matches the property record even when the target names a derived type.
                if (typeName != null && propertyName != null)
                {
                    IEdmStructuredType type = runtimeSchema.GetStructuredType(typeName);
                    IEdmProperty property = runtimeSchema.GetProperty(type, propertyName);

                    if (property != null)
                    {
                        targetId = idGenerator.CreatePropertyId(property, property?.DeclaringType ?? type);
                    }
                }

                // Falls back to an id built from the raw target string when splitting or the
                // schema lookup fails.
                if (string.IsNullOrEmpty(targetId))
                {
                    targetId = idGenerator.CreatePropertyId(annotation.Target);
                }
            }
            else if (annotation.Kind == AnnotationKind.Operation)
            {
                // Operation targets are turned into ids from the target string without a schema
                // lookup.
                targetId = idGenerator.CreateOperationId(annotation.Target);
            }

            if (string.IsNullOrEmpty(targetId))
            {
                // A null or empty id is logged and still returned; the caller stores it as is.
                logger.Warn("Unable to determine target id. Target: " + annotation.Target);
            }

            return targetId;
        }

        /// <summary>
        /// Gets the target type identifier.
        /// </summary>
        /// <param name="annotation">The annotation.</param>
        /// <returns> The target type id.</returns>
        private string GetTargetTypeId(CollectedAnnotation annotation)
        {
            // Unlike GetTargetId, nothing is looked up in a schema here, so the type id is for the
            // type named in the target, not the property's declaring type.
            string targetTypeId = null;

            if (annotation.Kind == AnnotationKind.Type)
            {
                targetTypeId = this.idGenerator.CreateStructTypeId(annotation.Target);
            }
            else if (annotation.Kind == AnnotationKind.Property || annotation.Kind == AnnotationKind.NavigationProperty)
            {
                (string typeName, string propertyName) = annotation.Target.SplitPropertyTarget();

                // Only the type part of the split target is needed; a missing property part does
                // not matter here.
                if (typeName != null)
                {
                    targetTypeId = this.idGenerator.CreateStructTypeId(typeName);
                }
            }

            if (string.IsNullOrEmpty(targetTypeId))
            {
                logger.Warn("Unable to determine target id. Target: " + annotation.Target);
            }

            return targetTypeId;
        }

        /// <summary>
        /// Gets the target identifier for the operation.
        /// In case the annotation is bound to an operation the target type id is determined.
        /// </summary>
        /// <param name="runtimeSchema">The runtime schema.</param>
        /// <param name="annotation">The annotation.</param>
        /// <returns>The target type id.</returns>
        private string GetOperationTargetTypeId(ISchema runtimeSchema, CollectedAnnotation annotation)
        {
            string targetTypeId = null;

            // A non-null qualifier on an operation annotation is taken as the name of the binding
            // type, and the schema is not consulted.
            if (annotation.Qualifier != null)
            {
                targetTypeId = idGenerator.CreateStructTypeId(annotation.Qualifier);
            }
            else
            {
                // Without a qualifier, the operation is looked up by its target. Its binding type
                // is reduced to its element type, so an operation bound to a collection of a type
                // yields that type's id.
                Contracts.Models.Operation operation = runtimeSchema.GetOperation(annotation.Target);

                if (operation != null && operation.BindingType.AsElementType() is IEdmStructuredType type)
                {
                    targetTypeId = this.idGenerator.CreateStructTypeId(type);
                }
            }

            // An unbound operation, an unknown target or a non-structured binding type leaves the
            // id null, which is logged here.
            if (string.IsNullOrEmpty(targetTypeId))
            {
                logger.Warn("Unable to determine target type id. Target: " + annotation.Target);
            }

            return targetTypeId;
        }
    }
}

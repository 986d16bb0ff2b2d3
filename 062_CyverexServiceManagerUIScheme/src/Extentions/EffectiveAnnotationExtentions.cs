/*
 * Reads effective annotations to answer UI questions about OData EDM types and properties, such as
 * whether they can be created or deleted, how they are labelled, which flags apply, and which
 * properties an edit form shows and in what order. A property annotation is addressed by a target
 * string of the form "TypeFullName/PropertyName", and a type-level target carries just the type
 * name. The target helpers split these strings at the first slash. Boolean restrictions take
 * effect only on an explicit true, so a missing annotation leaves behaviour permissive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyverex.ServiceManager.Schema.Contracts;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Transformers;

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Extentions
{
    public static class EffectiveAnnotationExtentions
    {
        /// <summary>
        /// Creation is disabled only by an explicit true for the DisableCreation term; a missing or
        /// false value leaves insert supported.
        /// </summary>
        public static bool IsInsertSupported(this IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations)
        {
            var value = type.GetTermBoolValue(annotations, Constants.ShortTerms.DisableCreation);
            return value != true;
        }

        public static bool IsInsertSupported(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations)
        {
            // A null property has nothing to restrict, so it counts as insertable; otherwise the
            // term is looked up under the property's own path.
            if (property == null) return true;
            string path = property.GetPath();
            var value = annotations.GetTermBoolValue(path, Constants.ShortTerms.DisableCreation);
            return value != true;
        }

        public static bool IsDeleteSupported(this IEdmEntityType type, IEnumerable<effectiveAnnotation> annotations)
        {
            var value = type.GetTermBoolValue(annotations, Constants.ShortTerms.DisableDeletion);
            return value != true;
        }

        public static bool IsDeleteSupported(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations)
        {
            // Mirrors the property insert check with the DisableDeletion term, and a null property
            // counts as deletable.
            if (property == null) return true;
            var value = annotations.GetTermBoolValue(property.GetPath(), Constants.ShortTerms.DisableDeletion);
            return value != true;
        }

        public static string GetDisplayName(this IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations)
        {
            // The lookup target is the type's full name, or null when the type is null. If no
            // string is found and the type is a named element, its Name is run through
            // ToDisplayName; otherwise the lookup result is returned as is.
            var displayName = annotations.GetTermValue<string>(type?.FullTypeName(), Constants.ShortTerms.DisplayName);

            if (displayName == null && type is IEdmNamedElement ine)
            {
                var rawName = ine.Name;
                if (rawName == null) return null;
                return rawName.ToDisplayName();
            }
            return displayName;
        }

        public static string GetTargetPropName(this effectiveAnnotation annotation)
        {
            // Splits at the first slash, so a target "NS.Order/Lines/Count" gives "Lines/Count",
            // while a type-only target "NS.Order" has no slash and yields null.
            var propNameIndex = annotation.target.IndexOf('/');
            if (propNameIndex != -1)
            {
                var propName = annotation.target[(propNameIndex + 1)..];
                return propName;
            }
            return null;
        }

        public static string GetTargetTypeName(this effectiveAnnotation annotation)
        {
            // Counterpart of GetTargetPropName: "NS.Order/Lines" gives "NS.Order", and a target
            // with no slash is returned whole, so a type-level annotation names its own type.
            var propNameIndex = annotation.target.IndexOf('/');
            if (propNameIndex != -1)
            {
                var typeName = annotation.target[..(propNameIndex)];
                return typeName;
            }
            return annotation.target;
        }

        public static T? GetPrimitiveTermValue<T>(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations, string term, IEdmStructuredType type = null) where T : struct
        {
            if (annotations == null || term == null || property == null) return null;
            // The optional type overrides the declaring type, so an inherited property can be
            // looked up under a derived type: for type NS.Car and property Color the target is
            // "NS.Car/Color". Any null argument short-circuits to null.
            type = type ?? property.DeclaringType;
            var target = $"{type.FullTypeName()}/{property.Name}";
            var value = annotations.GetPrimitiveTermValue<T>(target, term);
            return value;
        }

        public static long? GetTermIntValue(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations, string term, IEdmStructuredType type = null)
        {
            if (annotations == null || term == null || property == null) return null;
            type = type ?? property.DeclaringType;
            var target = $"{type.FullTypeName()}/{property.Name}";
            var value = annotations.GetTermIntValue(target, term);
            return value;
        }

        public static T GetTermValue<T>(this IEdmProperty property, IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations, string term) where T : class
        {
            // Unlike the two lookups above, the type is required here and there is no fallback to
            // the declaring type.
            if (annotations == null || type == null || term == null) return null;
            var target = $"{type.FullTypeName()}/{property.Name}";
            var value = annotations.GetTermValue<T>(target, term);
            return value;
        }

        public static string GetTooltip(this IEdmProperty property, IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations)
        {
            return GetTermValue<string>(property, type, annotations, Constants.ShortTerms.Tooltip);
        }

        public static string GetDisplayName(this IEdmProperty property, IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations)
        {
            return GetTermValue<string>(property, type, annotations, Constants.ShortTerms.DisplayName);
        }

        public static bool IsReadOnly(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations, IEdmStructuredType type = null)
        {
            var value = property.GetPrimitiveTermValue<bool>(annotations, Constants.ShortTerms.ReadOnly, type);
            // Only an explicit true counts, so a missing annotation, a null argument or false all
            // give false; the three flag methods below follow the same rule with their own terms.
            return value == true;
        }

        public static bool IsRequired(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations, IEdmStructuredType type = null)
        {
            var value = property.GetPrimitiveTermValue<bool>(annotations, Constants.ShortTerms.Required, type);
            return value == true;
        }

        public static bool IsHidden(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations, IEdmStructuredType type = null)
        {
            var value = property.GetPrimitiveTermValue<bool>(annotations, Constants.ShortTerms.HideProperty, type);
            return value == true;
        }

        public static bool ShowAsParentProperty(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations, IEdmStructuredType type = null)
        {
            var value = property.GetPrimitiveTermValue<bool>(annotations, Constants.ShortTerms.ShowAsParentProperty, type);
            return value == true;
        }

        public static effectiveAnnotation GetPropertyAnnotation(this IEdmProperty property, IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations)
        {
            // Returns the annotation that GetTargetAnnotation finds for the "Type/Property"
            // target, or null when annotations or type are missing.
            if (annotations == null || type == null) return null;
            var target = $"{type.FullTypeName()}/{property.Name}";
            var obj = annotations.GetTargetAnnotation(target);
            return obj;
        }

        public static PossibleValues GetPossibleValues(this effectiveAnnotation annotation)
        {
            // A missing annotation and a missing PossibleValues term both give null rather than an
            // empty set; otherwise the graph objects are wrapped.
            var obj = annotation?.Get<IEnumerable<GraphObject>>(Constants.ShortTerms.PossibleValues, null);
            if (obj == null) return null;
            return new PossibleValues(obj);
        }

        public static long? GetAdminFormOrder(this effectiveAnnotation annotation, bool isNewObject)
        {
            // New objects use the creation-form position term and existing ones the
            // properties-form term, so one annotation can place a property differently in the two
            // forms.
            var annotationName = isNewObject ? Constants.ShortTerms.CreationFormPosition : Constants.ShortTerms.PropertiesFormPosition;
            return annotation.GetTermIntValue(annotationName);
        }

        [Obsolete]
        public static bool IsDerivedAnnotation(this ISchema scheme, effectiveAnnotation baseAnnotation, effectiveAnnotation checkingAnnotation)
        {
            // Both targets must name the same property, and two type-level targets with null
            // property names also match. Only then does the schema's IsDerivedOrSameType check on
            // the two type names decide the result.
            var basedPropName = baseAnnotation.GetTargetPropName();
            var checkingPropName = checkingAnnotation.GetTargetPropName();
            if (basedPropName != checkingPropName) return false;
            var basedTypeName = baseAnnotation.GetTargetTypeName();
            var checkingTypeName = checkingAnnotation.GetTargetTypeName();
            return scheme.IsDerivedOrSameType(basedTypeName, checkingTypeName);
        }

        [Obsolete]
        public static IEnumerable<IEdmProperty> GetEditableAdminFormProperties(this IEnumerable<IEdmProperty> properties, IEdmStructuredType type, effectiveAnnotation[] annotations, ISchema schema, bool isNewObject)
        {
            var orderTerm = isNewObject ? Constants.ShortTerms.CreationFormPosition : Constants.ShortTerms.PropertiesFormPosition;
            // Only annotations with a position above -1 for the chosen form count, and a null
            // position compares false and drops out. With none left, ordering falls back to
            // GetEditableGraphProperties.
            var formsAnnotations = annotations.Where(a => a.GetAdminFormOrder(isNewObject) > -1).ToArray();
            if (!formsAnnotations.Any())
            {
                return properties.GetEditableGraphProperties(type, annotations, schema, isNewObject);
            }
            var property4positioning = properties.Select(p =>
            {
                // An unpositioned property defaults to -1 if it is a navigation property and 0
                // otherwise, and entries with order 0 are then filtered out. For example, a
                // property at position 3, an unpositioned navigation property and an unpositioned
                // scalar give the navigation property first, then the position-3 one, and the
                // scalar is dropped.
                var order = p.GetTermIntValue(formsAnnotations, orderTerm, type);
                return (order: order ?? (p.PropertyKind == EdmPropertyKind.Navigation ? -1 : 0), p);
            }).Where(a => a.order != default).OrderBy(a => a.order).Select(a => a.p);
            return property4positioning.ToArray();
        }

        [Obsolete]
        public static IEnumerable<IEdmProperty> GetEditableGraphProperties(this IEnumerable<IEdmProperty> properties, IEdmStructuredType type, effectiveAnnotation[] annotations, ISchema schema, bool isNewObject)
        {
            // For a new object, annotations explicitly marked ReadOnly leave the editable set. A
            // property covered only by such entries then lands in neither list below and is left
            // out of the creation form.
            effectiveAnnotation[] editableAnnotations = isNewObject ?
                annotations.Where(a => a.Get(Constants.ShortTerms.ReadOnly, default(bool?)) != true).ToArray() : annotations;
            var hasAnnotation = properties.Where(p => editableAnnotations.Any(a => p.IsPropertyAnnotation(type, a, schema))).ToArray();
            // Missed properties are tested against all annotations, so they are the ones with no
            // annotation of any kind. They are appended after the annotated properties, which
            // SortByRequiredEffectiveAnnotation sorts in descending order.
            var missedProperties = properties.Where(p => !annotations.Any(a => p.IsPropertyAnnotation(type, a, schema))).ToArray();
            IEnumerable<IEdmProperty> output = hasAnnotation
                .ToArray().OrderByDescending(p => p, new SortByRequiredEffectiveAnnotation(editableAnnotations)).ToArray()
                .Concat(missedProperties).Distinct();
            return output.ToArray();
        }

        public static bool IsPropertyAnnotation(this IEdmProperty property, IEdmType type, effectiveAnnotation annotation, ISchema schema)
        {
            // Matching ignores case. It tries the property's own path, then the path built from
            // the given type and property name, then repeats the test on each base entity type
            // until BaseType is null, so an annotation on a base type applies to derived types.
            if (annotation.target.Equals(property.GetPath(), StringComparison.OrdinalIgnoreCase) ||
                (type != null && (
                annotation.target.Equals(EdmExtentions.GetPath(type, property.Name), StringComparison.OrdinalIgnoreCase) ||
                property.IsPropertyAnnotation((type as IEdmEntityType)?.BaseType, annotation, schema))))
            {
                return true;
            }
            return property is IEdmStructuredType propType && schema.GetTypeHierarchy(property as IEdmStructuredType, true).Any(t => annotation.target.Equals(t.AsElementType().FullTypeName() + "/" + annotation.GetTargetPropName(), StringComparison.OrdinalIgnoreCase));
        }
    }
}

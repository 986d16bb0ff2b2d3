/*
 * Extension helpers that read form and grid metadata from effective annotations, each keyed by a
 * target string that is either a full type name or "FullTypeName/propertyName". Most methods build
 * that target from an EDM type or property and pass it to shared term lookups such as
 * GetTermValue, GetTermBoolValue and GetTargetAnnotation. Missing inputs usually give null. The
 * capability checks treat a missing flag as "supported". GetAdditionalColumns turns a type's grid
 * column list into per-column annotations.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Extentions
{
    public static class AnnotationExtentions
    {
        /// <summary>
        /// An explicit DisplayName term on the type wins. Without one, the EDM element name is
        /// passed through ToDisplayName. Null comes back only when neither a term nor a name is
        /// present.
        /// </summary>
        public static string GetDisplayName(this IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations)
        {
            var result = annotations.GetTermValue<string>(type?.FullTypeName(), ShortTerms.DisplayName);

            if (result == null && type is IEdmNamedElement element)
            {
                var displayName = element.Name;

                if (displayName == null)
                {
                    return null;
                }

                return displayName.ToDisplayName();
            }

            return result;
        }

        /// <summary>
        /// Reads the type's Icon term as a GraphObject and returns its IconId entry; null if the
        /// term is missing.
        /// </summary>
        public static string GetIconId(this IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations) => annotations.GetTermValue<GraphObject>(type?.FullTypeName(), ShortTerms.Icon)?.Get<string>(ShortTerms.IconId, null);

        public static string GetCustomView(this IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations) => annotations.GetTermValue<string>(type?.FullTypeName(), ShortTerms.CustomView);

        /// <summary>
        /// The three path helpers differ only in the graph segment they append; see
        /// GetEffectivePath.
        /// </summary>
        public static string[] GetEffectiveAnnotationsPath(this string schemePath) => GetEffectivePath(schemePath, "effectiveAnnotations");
        
        public static string[] GetEffectiveActionAnnotationsPath(this string schemePath) => GetEffectivePath(schemePath, "effectiveActionAnnotations");

        public static string[] GetEffectiveNavigationProperties(this string schemePath) => GetEffectivePath(schemePath, "effectiveNavigationProperties");

        /// <summary>
        /// Splits at the first '/' in the target and returns everything after it: "ns.Person/age"
        /// gives "age", "a/b/c" gives "b/c". A type-level target with no slash gives null.
        /// </summary>
        public static string GetTargetPropName(this effectiveAnnotation annotation)
        {
            var lastDelimiterIndex = annotation.target.IndexOf('/');

            if (lastDelimiterIndex != -1)
            {
                var target = annotation.target;

                var lastTargetPart = lastDelimiterIndex + 1;

                return target[lastTargetPart..];
            }

            return null;
        }

        /// <summary>
        /// New objects use the creation form position term and existing ones the properties form
        /// position term, so one annotation can order a field differently in the two forms.
        /// </summary>
        public static long? GetAdminFormOrder(this effectiveAnnotation annotation, bool isNewObject)
        {
            string term = isNewObject ? ShortTerms.CreationFormPosition : ShortTerms.PropertiesFormPosition;

            return annotation.GetTermIntValue(term);
        }

        public static string GetPath(this IEdmProperty property) => GetPath(property.DeclaringType, property.Name);

        /// <summary>
        /// Builds the "FullTypeName/name" target format that the property-level lookups in this
        /// class use.
        /// </summary>
        public static string GetPath(this IEdmType type, string name) => type.FullTypeName() + "/" + name;

        /// <summary>
        /// Looks at the entity type itself first, and a non-null value there ends the search. Only
        /// when that is unset, and the path's annotation target is a different target from the
        /// entity type name, is the term read from that target. Null annotations or a path without
        /// an entity type give null.
        /// </summary>
        public static bool? GetBoolAnnotationValue(this IRequestPath path, IEnumerable<effectiveAnnotation> annotations, string term)
        {
            if (annotations == null || path?.EntityType == null)
            {
                return null;
            }

            var value = path.EntityType.GetTermBoolValue(annotations, term);

            if (value != null)
            {
                return value;
            }

            var annotationTarget = path.GetAnnotationTarget();

            if (annotationTarget != null && !annotationTarget.Is(path.EntityType.FullTypeName()))
            {
                value = annotations.GetTermBoolValue(annotationTarget, term);
            }

            return value;
        }

        /// <summary>
        /// When type is given it replaces the declaring type in the target. This lets an inherited
        /// property be looked up under a derived type's annotations.
        /// </summary>
        public static long? GetTermIntValue(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations, string term, IEdmStructuredType type = null)
        {
            if (annotations == null || term == null || property == null)
            {
                return null;
            }

            type ??= property.DeclaringType;

            var target = type.FullTypeName() + "/" + property.Name;

            return annotations.GetTermIntValue(target, term);
        }

        public static bool IsCollectionNavProperty(this IEdmProperty property) => property.PropertyKind == EdmPropertyKind.Navigation && property.Type.Definition.TypeKind == EdmTypeKind.Collection;

        /// <summary>
        /// The raw term value must box exactly as T. For example, a stored long read as int? gives
        /// null, not a converted number.
        /// </summary>
        public static T? GetPrimitiveTermValue<T>(this IEnumerable<effectiveAnnotation> annotations, string target, string term) where T : struct
        {
            if (annotations == null || target == null || term == null)
            {
                return null;
            }

            var value = annotations.GetTargetAnnotation(target)?.Get(term);

            if (value is T typedValue)
            {
                return typedValue;
            }

            return null;
        }

        /// <summary>
        /// Each '/' segment that parses as an int is removed, and the effective graph segment is
        /// appended as the last node.
        /// </summary>
        private static string[] GetEffectivePath(this string schemePath, string effectivePath)
        {
            var nodes = schemePath.Split("/");

            if (nodes.Length < 1)
            {
                throw new ArgumentException(schemePath + " is invalid", nameof(schemePath));
            }

            // Numeric segments are dropped, so "a/5/b" with "effectiveAnnotations" becomes ["a",
            // "b", "cyverex.graph.effectiveAnnotations"].
            return nodes.Where(p => !int.TryParse(p, out _)).Concat(new[] { "cyverex.graph." + effectivePath }).ToArray();
        }

        /// <summary>
        /// Wraps the PossibleValues list in a PossibleValues object, or gives null when the term is
        /// absent.
        /// </summary>
        public static PossibleValues GetPossibleValues(this effectiveAnnotation annotation)
        {
            var items = annotation.Get<IEnumerable<GraphObject>>(ShortTerms.PossibleValues, null);

            return items == null ? null : new PossibleValues(items);
        }

        /// <summary>
        /// The target uses the passed type, not the property's declaring type, so callers choose
        /// which type's annotations apply.
        /// </summary>
        public static effectiveAnnotation GetPropertyAnnotation(this IEdmProperty property, IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations)
        {
            if (annotations == null || type == null)
            {
                return null;
            }

            var target = type.FullTypeName() + "/" + property.Name;

            return annotations.GetTargetAnnotation(target);
        }

        public static effectiveAnnotation GetPropertyAnnotation(this IEnumerable<effectiveAnnotation> annotations, string name, IEdmType type)
        {
            if (annotations == null || type == null)
            {
                return null;
            }

            var target = type.FullTypeName() + "/" + name;

            return annotations.GetTargetAnnotation(target);
        }

        /// <summary>
        /// Unlike the other overloads, this one does no null check and passes the target straight
        /// to GetTargetAnnotation.
        /// </summary>
        public static effectiveAnnotation GetPropertyAnnotation(this IEnumerable<effectiveAnnotation> annotations, string name, string fullTypeName)
        {
            var target = fullTypeName + "/" + name;

            return annotations.GetTargetAnnotation(target);
        }

        /// <summary>
        /// Creation is allowed unless DisableCreation is explicitly true; an unset or false term
        /// both mean supported.
        /// </summary>
        public static bool IsInsertSupported(this IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations)
        {
            var disableCreation = type.GetTermBoolValue(annotations, ShortTerms.DisableCreation);

            return disableCreation != true;
        }

        /// <summary>
        /// A null property counts as insertable. Otherwise the DisableCreation term is read at the
        /// property's "DeclaringType/name" target.
        /// </summary>
        public static bool IsInsertSupported(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations)
        {
            if (property == null)
            {
                return true;
            }

            var targetPoperty = property.GetPath();

            var disableCreation = annotations.GetTermBoolValue(targetPoperty, ShortTerms.DisableCreation);

            return disableCreation != true;
        }

        /// <summary>
        /// Same rule as insert, using the DisableDeletion term on the entity type.
        /// </summary>
        public static bool IsDeleteSupported(this IEdmEntityType type, IEnumerable<effectiveAnnotation> annotations)
        {
            var disableCreation = ((IEdmStructuredType)type).GetTermBoolValue(annotations, ShortTerms.DisableDeletion);

            return disableCreation != true;
        }

        /// <summary>
        /// A null property counts as deletable. Otherwise DisableDeletion is read at the property's
        /// path.
        /// </summary>
        public static bool IsDeleteSupported(this IEdmProperty property, IEnumerable<effectiveAnnotation> annotations)
        {
            if (property == null)
            {
                return true;
            }

            var target = property.GetPath();

            var disableCreation = annotations.GetTermBoolValue(target, ShortTerms.DisableDeletion);

            return disableCreation != true;
        }

        /// <summary>
        /// Basic filtering is assumed on when unset, but it stays on only if contains or
        /// starts-with is explicitly true. Example: basic unset, contains unset, startsWith true
        /// gives true; basic unset with both unset gives false; basic false gives false without
        /// checking the others.
        /// </summary>
        public static bool IsSearchSupported(this effectiveAnnotation[] annotations, string fullTypeName)
        {
            var basicFilterSupported = annotations.GetTermBoolValue(fullTypeName, ShortTerms.SearchBasicFilterSupported) ?? true;

            if (basicFilterSupported)
            {
                var containsSupported = annotations.GetTermBoolValue(fullTypeName, ShortTerms.SearchContainsSupported);
                var startsWithSupported = annotations.GetTermBoolValue(fullTypeName, ShortTerms.SearchStartsWithSupported);

                if (containsSupported != true && startsWithSupported != true)
                {
                    basicFilterSupported = false;
                }
            }

            return basicFilterSupported;
        }

        public static T GetTermValue<T>(this IEnumerable<effectiveAnnotation> annotations, IEdmProperty property, IEdmStructuredType type, string term) where T : class
        {
            if (annotations == null || type == null || term == null || property == null)
            {
                return null;
            }

            var target = type.FullTypeName() + "/" + property.Name;

            return annotations.GetTermValue<T>(target, term);
        }

        /// <summary>
        /// Returns the last '/' segment, so "ns.Person/age" gives "age". A target without a slash
        /// is returned whole.
        /// </summary>
        public static string GetAnnotationType(this effectiveAnnotation annotation) => annotation.target.Split("/").LastOrDefault();

        /// <summary>
        /// Each grid column with a non-empty name and a position above zero becomes an annotation
        /// for "FullTypeName/columnName". The method starts from a Clone of the first annotation
        /// whose target Is that string, or from a new empty one. If that annotation already has a
        /// grid position, it is kept out of the result, so explicit property settings win over the
        /// list. Otherwise the column's position is set. Its display name is added only if the
        /// annotation has none. Columns with position 0 or below are skipped.
        /// </summary>
        public static IEnumerable<effectiveAnnotation> GetAdditionalColumns(this IEdmStructuredType type, IEnumerable<effectiveAnnotation> annotations)
        {
            var columns = annotations.GetTermValue<IEnumerable<GraphObject>>(type?.FullTypeName(), ShortTerms.GridColumns);

            if (columns == null || !columns.Any())
            {
                return Enumerable.Empty<effectiveAnnotation>();
            }

            var result = new List<effectiveAnnotation>();

            foreach (var column in columns.Select(a => new GridColumn(a)))
            {
                if (!string.IsNullOrEmpty(column.Name) && column.Position > 0)
                {
                    var auxTargetName = type.FullTypeName() + "/" + column.Name;

                    var auxAnnot = annotations.FirstOrDefault(a => a.target.Is(auxTargetName))?.Clone<effectiveAnnotation>();

                    if (auxAnnot == null)
                    {
                        auxAnnot = new effectiveAnnotation() { target = auxTargetName };
                    }

                    if (auxAnnot.IsValueSet(ShortTerms.GridColumnPosition))
                    {
                        continue;
                    }

                    auxAnnot.Set(ShortTerms.GridColumnPosition, column.Position);

                    if (!column.DisplayName.IsEmpty() && !auxAnnot.IsValueSet(ShortTerms.DisplayName))
                    {
                        auxAnnot.Set(ShortTerms.DisplayName, column.DisplayName);
                    }

                    result.Add(auxAnnot);
                }
            }

            return result;
        }
    }
}

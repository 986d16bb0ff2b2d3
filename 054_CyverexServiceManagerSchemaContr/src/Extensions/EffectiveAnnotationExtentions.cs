/*
 * Reads term values from annotation records, each addressed by a target string such as a type
 * name, a "Type/Property" path or an operation name followed by "(". Most lookups first find one
 * annotation whose target matches case-insensitively, then read a term from it as a bool, an
 * integer, a string, a class instance or a raw object. A missing collection, target, annotation or
 * term usually gives null instead of an error. Other helpers collect per-property annotations
 * under a type prefix, build a target dictionary that merges duplicate targets, and remove terms
 * from type or operation annotations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Extensions;

public static class EffectiveAnnotationExtentions
{
    public static bool IsPropertyAnnotation(this effectiveAnnotation annotation)
    {
        // A target with a slash, such as "Ns.Order/Amount", addresses a property; a bare
        // "Ns.Order" addresses the type itself.
        return annotation != null && annotation.target?.Contains('/') == true;
    }

    public static bool? GetTermBoolValue(
        this IEnumerable<effectiveAnnotation> annotations,
        string target,
        string term
    )
    {
        // Goes through the generic primitive reader, so the stored value must be a boxed bool; any
        // other type yields null.
        return annotations.GetPrimitiveTermValue<bool>(target, term);
    }

    public static long? GetTermIntValue(
        this IEnumerable<effectiveAnnotation> annotations,
        string target,
        string term
    )
    {
        if (annotations == null || target == null || term == null)
        {
            return null;
        }
        effectiveAnnotation annotation = annotations.GetTargetAnnotation(target);
        // GetTargetAnnotation returns null when nothing matches, and GetGraphTermIntValue turns
        // that into a null result.
        return annotation.GetGraphTermIntValue(term);
    }

    public static string GetTermStringValue(
        this IEnumerable<effectiveAnnotation> annotations,
        string target,
        string term
    )
    {
        if (annotations == null || target == null || term == null)
        {
            return null;
        }
        return annotations.GetTermValue<string>(target, term);
    }

    public static long? GetTermIntValue(this effectiveAnnotation annotation, string term)
    {
        return annotation.GetGraphTermIntValue(term);
    }

    public static long? GetTermIntValue(this schemaAnnotation annotation, string term)
    {
        return annotation.GetGraphTermIntValue(term);
    }

    /// <summary>
    /// Builds the property path from a type name and a property name, so "Ns.Order" and "Amount"
    /// look up "Ns.Order/Amount".
    /// </summary>
    public static T? GetPrimitiveTermValue<T>(
        this IEnumerable<effectiveAnnotation> annotations,
        string type,
        string prop,
        string term
    )
        where T : struct
    {
        string target = type + "/" + prop;
        return annotations.GetPrimitiveTermValue<T>(target, term);
    }

    public static T? GetPrimitiveTermValue<T>(
        this IEnumerable<effectiveAnnotation> annotations,
        string target,
        string term
    )
        where T : struct
    {
        if (annotations == null || target == null || term == null)
        {
            return null;
        }
        effectiveAnnotation annotation = annotations.GetTargetAnnotation(target);
        object value = annotation?.Get(term);
        // Only an exact boxed T matches: a stored int read as long gives null here, unlike the int
        // path, which accepts both.
        return value is T typedValue ? typedValue : null;
    }

    public static T? GetPrimitiveTermValue<T>(
        this IEdmStructuredType type,
        IEnumerable<effectiveAnnotation> annotations,
        string term
    )
        where T : struct
    {
        if (annotations == null || type == null || term == null)
        {
            return null;
        }
        // Uses the namespace-qualified type name from the EDM model as the target.
        return annotations.GetPrimitiveTermValue<T>(type.FullTypeName(), term);
    }

    public static bool? GetTermBoolValue(
        this IEdmStructuredType type,
        IEnumerable<effectiveAnnotation> annotations,
        string term
    )
    {
        return annotations.GetTermBoolValue(type.FullTypeName(), term);
    }

    public static long? GetTermIntValue(
        this IEdmStructuredType type,
        IEnumerable<effectiveAnnotation> annotations,
        string term
    )
    {
        return annotations.GetTermIntValue(type.FullTypeName(), term);
    }

    public static string GetTermStringValue(
        this IEdmStructuredType type,
        IEnumerable<effectiveAnnotation> annotations,
        string term
    )
    {
        return annotations.GetTermValue<string>(type.FullTypeName(), term);
    }

    public static T GetTermValue<T>(
        this IEnumerable<effectiveAnnotation> annotations,
        string target,
        string term
    )
        where T : class
    {
        effectiveAnnotation annotation = annotations.GetTargetAnnotation(target);
        // The null-conditional returns null when no annotation has this target.
        return annotation?.Get<T>(term, default);
    }

    public static T GetTermValue<T>(
        this IEdmStructuredType type,
        IEnumerable<effectiveAnnotation> annotations,
        string term
    )
        where T : class
    {
        string target = type.FullTypeName();
        return annotations.GetTermValue<T>(target, term);
    }

    /// <summary>
    /// Taget path extensions like
    /// SomeType/Property
    /// </summary>
    public static IEnumerable<T> GetPropertyTermValues<T>(
        this IEnumerable<effectiveAnnotation> annotations,
        string target,
        string term
    )
        where T : class
    {
        // The trailing slash keeps "Ns.Order" from matching "Ns.OrderLine/Amount" and limits
        // matches to the type's own properties; the comparison ignores case.
        string targetPrefix = target + "/";
        return annotations
            .Where(a =>
                a.target != null
                && a.target.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase)
                && a.IsNotNullValue(term)
            )
            .Select(a => a.Get<T>(term, default))
            .ToArray();
    }

    public static IEnumerable<effectiveAnnotation> GetPropertyTermAnnotations(
        this IEnumerable<effectiveAnnotation> annotations,
        string target,
        string term
    )
    {
        string targetPrefix = target + "/";
        // Unlike GetPropertyTermValues, this is not materialised, so the filter runs again on each
        // enumeration.
        return annotations.Where(a =>
            a.target != null
            && a.target.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase)
            && a.IsNotNullValue(term)
        );
    }

    public static object GetTermValue(
        this IEnumerable<effectiveAnnotation> annotations,
        string target,
        string term
    )
    {
        effectiveAnnotation annotation = annotations.GetTargetAnnotation(target);
        return annotation?.Get(term);
    }

    public static effectiveAnnotation GetTargetAnnotation(
        this IEnumerable<effectiveAnnotation> annotations,
        string target
    )
    {
        // When several annotations share a target, differing only in case, the first one in
        // sequence order wins.
        return annotations.FirstOrDefault(a => a.TargetEquals(target));
    }

    public static IDictionary<string, effectiveAnnotation> ToTargetLookup(
        this IEnumerable<effectiveAnnotation> annotations
    )
    {
        // The dictionary uses the default case-sensitive key comparison, while the other lookups
        // in this class ignore case, so "Ns.A" and "ns.a" become separate entries.
        var lookup = new Dictionary<string, effectiveAnnotation>();
        if (annotations != null)
        {
            foreach (effectiveAnnotation annotation in annotations)
            {
                if (annotation.target != null)
                {
                    // A repeated target is not added again; instead the later annotation is merged
                    // into the first one seen, so that first instance is changed in place.
                    if (!lookup.TryAdd(annotation.target, annotation))
                    {
                        if (lookup.TryGetValue(annotation.target, out effectiveAnnotation source))
                        {
                            source.Merge(annotation, true);
                        }
                    }
                }
            }
        }
        return lookup;
    }

    public static void RemoveTargetAnnotation(
        this IEnumerable<effectiveAnnotation> annotations,
        string target,
        string term
    )
    {
        effectiveAnnotation annotation = annotations.GetTargetAnnotation(target);
        // A missing target is ignored silently, with no way for the caller to tell it apart from a
        // successful removal.
        if (annotation != null)
        {
            annotation.Remove(term);
        }
    }

    public static effectiveAnnotation GetOperationAnnotation(
        this IEnumerable<effectiveAnnotation> annotations,
        string operationFullName
    )
    {
        if (string.IsNullOrEmpty(operationFullName) || annotations == null)
        {
            return null;
        }
        // The "(" keeps "Ns.Run" from matching "Ns.RunAll(...)"; only the first match is used, so
        // with overloads only one operation annotation is affected.
        string target = operationFullName + "(";
        return annotations.FirstOrDefault(a =>
            a.target != null && a.target.StartsWith(target, StringComparison.OrdinalIgnoreCase)
        );
    }

    public static bool RemoveOperationAnnotation(
        this IEnumerable<effectiveAnnotation> annotations,
        string operationFullName,
        string term
    )
    {
        effectiveAnnotation annotation = annotations.GetOperationAnnotation(operationFullName);
        if (annotation == null)
        {
            return false;
        }
        // Passes on the result of Remove, and returns false earlier when no operation annotation
        // was found.
        return annotation.Remove(term);
    }

    public static bool RemoveOperationPosition(
        this IEnumerable<effectiveAnnotation> annotations,
        string operationFullName
    )
    {
        // Removes only the ActionToolbarPosition term and leaves the operation's other terms in
        // place.
        return annotations.RemoveOperationAnnotation(operationFullName, ShortTerms.ActionToolbarPosition);
    }

    private static bool TargetEquals(this effectiveAnnotation annotation, string target)
    {
        // A null on either side never matches, even null against null.
        return target != null
            && annotation.target != null
            && annotation.target.Equals(target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Works on the common GraphObject base, so effective and schema annotations share the same
    /// integer reading.
    /// </summary>
    private static long? GetGraphTermIntValue(this GraphObject annotation, string term)
    {
        if (annotation == null || term == null)
        {
            return null;
        }
        object value = annotation?.Get(term);
        // Widens an int to long; any other stored type, such as a string "5" or a double, gives
        // null instead of being converted.
        return value switch
        {
            long longValue => longValue,
            int intValue => intValue,
            _ => null,
        };
    }
}

/*
 * Splits annotation target strings into namespace and name, choosing the split by annotation kind.
 * Type targets are plain dotted names, property and navigation-property targets are
 * "Type/Property" with only the type part split, and operation targets keep only the text before
 * the first "(". GetTargetKind maps a schema annotation's object type string onto those kinds.
 * SplitTargetName splits on the last dot, so "a.b.C" gives namespace "a.b" and name "C".
 */
using System.Linq;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.Schema.Extensions;

internal static class TargetExtension
{
    /// <summary>
    /// A dotted qualifier takes priority over the target itself. Empty targets and unknown kinds
    /// fall back to "cyverex.schema".
    /// </summary>
    internal static string GetTargetNamespace(this AnnotationKind targetType, string target, string qualifier)
    {
        // This runs before the qualifier check, so an empty target returns the default even when a
        // dotted qualifier is given.
        if (string.IsNullOrEmpty(target))
        {
            return "cyverex.schema";
        }
        // A null qualifier or one without a dot is ignored. Otherwise it decides the namespace
        // whatever the kind: "x.y.Z" yields "x.y".
        if (qualifier?.Contains(".") == true)
        {
            return SplitTargetName(qualifier).Namespace;
        }
        if (targetType == AnnotationKind.Type)
        {
            return SplitTargetName(target).Namespace;
        }
        if (targetType == AnnotationKind.Property || targetType == AnnotationKind.NavigationProperty)
        {
            // For "ns.Order/Id" the type part "ns.Order" gives "ns". A target without exactly one
            // slash has a null type part, which falls back to "cyverex.schema".
            return SplitTargetName(SplitPropertyTarget(target).typeName).Namespace;
        }
        if (targetType == AnnotationKind.Operation)
        {
            // For "ns.Run(x)" the text before "(" is "ns.Run", giving "ns".
            return SplitTargetName(target?.Split("(").FirstOrDefault()).Namespace;
        }
        return "cyverex.schema";
    }

    /// <summary>
    /// Expects "Type/Property". With any other number of slashes, typeName is null and only
    /// the last segment is returned. A null target returns (null, null).
    /// </summary>
    internal static (string typeName, string propertyName) SplitPropertyTarget(this string target)
    {
        var parts = target?.Split("/");
        if (parts?.Length == 2)
        {
            return (parts?.FirstOrDefault(), parts?.LastOrDefault());
        }

        return (null, parts?.LastOrDefault());
    }

    /// <summary>
    /// This reverses a two-part SplitPropertyTarget: ("ns.Order", "Id") gives "ns.Order/Id". A null
    /// name interpolates as empty and gives "ns.Order/".
    /// </summary>
    internal static string JoinPropertyTarget(this string targetType, string name)
    {
        return $"{targetType}/{name}";
    }

    /// <summary>
    /// Keeps the property name and swaps in targetType: "old.T/Id" with "new.T" gives "new.T/Id".
    /// When there is not exactly one slash, the last segment is still used as the property name.
    /// </summary>
    internal static string ReplacePropertyTarget(string targetType, string fullPropertyName)
    {
        var parts = SplitPropertyTarget(fullPropertyName);
        return $"{targetType}/{parts.propertyName}";
    }

    /// <summary>
    /// Uses the same dispatch as GetTargetNamespace, without the empty-target and qualifier checks.
    /// Unknown kinds return (null, null) instead of the default namespace.
    /// </summary>
    internal static (string Namespace, string Name) SplitTarget(this AnnotationKind targetType, string target)
    {
        if (targetType == AnnotationKind.Type)
        {
            return SplitTargetName(target);
        }
        if (targetType == AnnotationKind.Property || targetType == AnnotationKind.NavigationProperty)
        {
            return SplitTargetName(SplitPropertyTarget(target).typeName);
        }
        if (targetType == AnnotationKind.Operation)
        {
            return SplitTargetName(target?.Split("(").FirstOrDefault());
        }
        return (null, null);
    }

    private static (string Namespace, string Name) SplitTargetName(string name)
    {
        // A null or empty name gets the default namespace and is returned unchanged as the name.
        if (string.IsNullOrEmpty(name))
        {
            return ("cyverex.schema", name);
        }
        var parts = name.Split(".");
        // A name without dots gives an empty namespace: "Order" becomes ("", "Order").
        return (string.Join(".", parts.SkipLast(1)), parts.Last());
    }

    /// <summary>
    /// Compares the object type case-insensitively against four annotation object type names. A
    /// null or unrecognised value maps to Property.
    /// </summary>
    public static AnnotationKind GetTargetKind(this schemaAnnotation schemaAnnotation)
    {
        var objType = schemaAnnotation.GetObjectType();
        if (objType == null)
        {
            return AnnotationKind.Property;
        }

        if (string.Equals(objType, "cyverex.graph.propertyAnnotation", System.StringComparison.OrdinalIgnoreCase))
        {
            return AnnotationKind.Property;
        }

        if (string.Equals(objType, "cyverex.graph.navigationPropertyAnnotation", System.StringComparison.OrdinalIgnoreCase))
        {
            return AnnotationKind.NavigationProperty;
        }

        if (string.Equals(objType, "cyverex.graph.typeAnnotation", System.StringComparison.OrdinalIgnoreCase))
        {
            return AnnotationKind.Type;
        }

        if (string.Equals(objType, "cyverex.graph.operationAnnotation", System.StringComparison.OrdinalIgnoreCase))
        {
            return AnnotationKind.Operation;
        }

        return AnnotationKind.Property;
    }
}

/*
 * Boolean checks on an IEdmType: by primitive kind, by type kind, or by case-insensitive full type
 * name. Each check returns false for a null type.
 */
using Microsoft.OData.Edm;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Extensions;
public static class EdmTypeExtension
{
    public static bool IsBool(this IEdmType type)
    {
        return (type as IEdmPrimitiveType)?.PrimitiveKind == EdmPrimitiveTypeKind.Boolean;
    }

    public static bool IsDateTime(this IEdmType type)
    {
        // Matches only DateTimeOffset. Date and TimeOfDay are not counted.
        return (type as IEdmPrimitiveType)?.PrimitiveKind == EdmPrimitiveTypeKind.DateTimeOffset;
    }

    public static bool IsEnum(this IEdmType type)
    {
        return type?.TypeKind == EdmTypeKind.Enum;
    }

    public static bool HasName(this IEdmType type, string name)
    {
        // Example: a type whose full name is "NS.Person" matches "ns.person".
        return type != null && !string.IsNullOrEmpty(name) && type.FullTypeName().Equals(name, System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasAnyNameOf(this IEdmType type, params string[] names)
    {
        if (type == null || names is null || !names.Any())
            return false;

        var fullName = type.FullTypeName();
        // Returns true if any one of the names matches, compared case-insensitively.
        return names!.Any(n => fullName.Equals(n, System.StringComparison.OrdinalIgnoreCase));
    }
}

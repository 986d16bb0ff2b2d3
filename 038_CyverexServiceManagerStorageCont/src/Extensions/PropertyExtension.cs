using System;
using System.CodeDom.Compiler;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Contracts.Extensions;

/// <summary>
/// Class PropertyExtension.
/// </summary>
public static class PropertyExtension
{
    /// <summary>
    /// Converts the primitive type to server column type.
    /// </summary>
    /// <param name="primitiveType">Sets the type of the primitive.</param>
    /// <returns>System.String.</returns>
    public static string ToSqlDataType(this IEdmPrimitiveType primitiveType)
    {
        // Maps an EDM primitive kind to the SQL Server column type used to store it.
        switch (primitiveType.PrimitiveKind)
        {
            case EdmPrimitiveTypeKind.Binary:
            case EdmPrimitiveTypeKind.Stream:
                return "varbinary(max)";

            case EdmPrimitiveTypeKind.Boolean:
                return "bit";

            case EdmPrimitiveTypeKind.Byte:
            case EdmPrimitiveTypeKind.SByte:
                return "tinyint";

            case EdmPrimitiveTypeKind.Date:
                return "date";

            // The offset is not stored, since datetime2 has no time zone part.
            case EdmPrimitiveTypeKind.DateTimeOffset:
                return "datetime2";

            // Precision and scale are given, so fractional digits are kept instead of SQL Server's
            // default of decimal(18,0).
            case EdmPrimitiveTypeKind.Decimal:
                return "decimal(38,18)";

            case EdmPrimitiveTypeKind.Guid:
                return "uniqueidentifier";

            case EdmPrimitiveTypeKind.Int16:
                return "smallint";

            case EdmPrimitiveTypeKind.Int32:
                return "int";

            case EdmPrimitiveTypeKind.Int64:
                return "bigint";

            case EdmPrimitiveTypeKind.String:
                return "nvarchar(max)";

            case EdmPrimitiveTypeKind.TimeOfDay:
                return "time";

            case EdmPrimitiveTypeKind.Single:
                return "real";

            case EdmPrimitiveTypeKind.Double:
                // SQL float with no size is 8 bytes, matching Double, while Single maps to 4-byte
                // real.
                return "float";
        }

        // Kinds not listed, such as Duration or the spatial kinds, give null, which the column
        // definition then writes without a type.
        return null;
    }

    /// <summary>
    /// Only the two type names shown are known; any other name, including a null one, gives null.
    /// </summary>
    public static string ToSqlDataType(string primitiveType)
    {
        return primitiveType switch
        {
            "Edm.String" => "nvarchar(max)",
            "Edm.Int32" => "int",
            _ => null
        };
    }

    /// <summary>
    /// Converts an EDM property to DB type column.
    /// </summary>
    /// <param name="prop">Sets the property.</param>
    /// <returns>System.String.</returns>
    public static string ToTypedColumnDefinition(this IEdmProperty prop)
    {
        // Primitive properties get their mapped type, enums are stored as int, and everything else
        // is written as an nvarchar(max) JSON column.
        if (prop.Type.Definition is IEdmPrimitiveType primitiveType)
        {
            return $"[{prop.Name}] {primitiveType.ToSqlDataType()}";
        }

        if (prop.Type.Definition is IEdmEnumType)
        {
            return $"[{prop.Name}] int";
        }

        return $"[{prop.Name}] nvarchar(max) as json";
    }
}

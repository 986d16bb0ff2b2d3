/*
 * Maps OData EDM types to CLR types and to EDM type references, and builds default values for
 * EDM-typed properties. ToClrType turns a primitive kind into a CLR type. GetDefaultValue uses
 * that mapping to make empty arrays or default instances, and ParseDefaultValue turns a
 * default-value string into a typed object by its primitive kind. ToTypeReference wraps a bare
 * IEdmType in the matching reference class and hands primitive types to ToPrimitiveReference,
 * which picks a reference subclass per kind.
 */
using Microsoft.AspNet.OData;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using Microsoft.Spatial;
using System;
using System.Linq;


namespace Cyverex.ServiceManager.Provider.Contracts.Extensions;

public static class EdmTypeConverter
{
    public static Type? ToClrType(this IEdmType type)
    {
        // A null type or a non-primitive type (entity, complex, enum, collection) becomes
        // EdmPrimitiveTypeKind.None, which falls through to the default branch and returns null.
        switch ((type as IEdmPrimitiveType)?.PrimitiveKind ?? EdmPrimitiveTypeKind.None)
        {
            case EdmPrimitiveTypeKind.Binary:
                return typeof(byte[]);

            case EdmPrimitiveTypeKind.Boolean:
                return typeof(bool);

            case EdmPrimitiveTypeKind.Byte:
                return typeof(byte);

            case EdmPrimitiveTypeKind.Date:
                // This is the Date struct from the OData libraries, not System.DateTime.
                return typeof(Date);

            case EdmPrimitiveTypeKind.DateTimeOffset:
                return typeof(DateTimeOffset);

            case EdmPrimitiveTypeKind.Decimal:
                return typeof(decimal);

            case EdmPrimitiveTypeKind.Double:
                return typeof(double);

            case EdmPrimitiveTypeKind.Duration:
                // Duration and TimeOfDay both map to TimeSpan, so a TimeSpan cannot be mapped back
                // to a single EDM kind.
                return typeof(TimeSpan);

            case EdmPrimitiveTypeKind.Geography:
                return typeof(Geography);

            case EdmPrimitiveTypeKind.GeographyCollection:
                return typeof(GeographyCollection);

            case EdmPrimitiveTypeKind.GeographyLineString:
                return typeof(GeographyLineString);

            case EdmPrimitiveTypeKind.GeographyMultiLineString:
                return typeof(GeographyMultiLineString);

            case EdmPrimitiveTypeKind.GeographyMultiPoint:
                return typeof(GeographyMultiPoint);

            case EdmPrimitiveTypeKind.GeographyMultiPolygon:
                return typeof(GeographyMultiPolygon);

            case EdmPrimitiveTypeKind.GeographyPoint:
                return typeof(GeographyPoint);

            case EdmPrimitiveTypeKind.GeographyPolygon:
                return typeof(GeographyPolygon);

            case EdmPrimitiveTypeKind.Geometry:
                return typeof(Geometry);

            case EdmPrimitiveTypeKind.GeometryCollection:
                return typeof(GeometryCollection);

            case EdmPrimitiveTypeKind.GeometryLineString:
                return typeof(GeometryLineString);

            case EdmPrimitiveTypeKind.GeometryMultiLineString:
                return typeof(GeometryMultiLineString);

            case EdmPrimitiveTypeKind.GeometryMultiPoint:
                return typeof(GeometryMultiPoint);

            case EdmPrimitiveTypeKind.GeometryMultiPolygon:
                return typeof(GeometryMultiPolygon);

            case EdmPrimitiveTypeKind.GeometryPoint:
                return typeof(GeometryPoint);

            case EdmPrimitiveTypeKind.GeometryPolygon:
                return typeof(GeometryPolygon);

            case EdmPrimitiveTypeKind.Guid:
                return typeof(Guid);

            case EdmPrimitiveTypeKind.Int16:
                return typeof(short);

            case EdmPrimitiveTypeKind.Int32:
                return typeof(int);

            case EdmPrimitiveTypeKind.Int64:
                return typeof(long);

            case EdmPrimitiveTypeKind.SByte:
                return typeof(sbyte);

            case EdmPrimitiveTypeKind.Single:
                return typeof(float);

            case EdmPrimitiveTypeKind.Stream:
                return typeof(System.IO.Stream);

            case EdmPrimitiveTypeKind.String:
                return typeof(string);

            case EdmPrimitiveTypeKind.TimeOfDay:
                return typeof(TimeSpan);

            // Reached for None and any kind without a case, such as the abstract PrimitiveType
            // kind.
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns null for nullable non-collection properties unless ignoreNullable is set.
    /// Collections never return null for primitive elements. They get an empty array of the
    /// element's CLR type instead, whatever ignoreNullable says.
    /// </summary>
    public static object? GetDefaultValue(this IEdmTypeReference propertyType, bool ignoreNullable = false)
    {
        if (propertyType.IsCollection())
        {
            // Example: Collection(Edm.Int32) gives element type Int32, ToClrType gives int, and
            // the result is an empty int array. A collection of complex or entity elements returns
            // null.
            var elementType = propertyType.AsCollection().ElementType();
            if (elementType.IsPrimitive())
            {
                var clrType = elementType.Definition.ToClrType();
                if (clrType != null)
                    return Array.CreateInstance(clrType, 0);
            }
            return null;
        }

        // With ignoreNullable set, a nullable property still gets a concrete default, except for
        // strings (see below).
        if (ignoreNullable || !propertyType.IsNullable)
        {
            if (propertyType.IsComplex())
                return new EdmComplexObject(propertyType.Definition as IEdmComplexType);

            if (propertyType.IsEnum())
            {
                var propertyEnumType = propertyType.Definition as IEdmEnumType;
                // Picks the first declared member. An enum type with no members makes First()
                // throw InvalidOperationException.
                return new EdmEnumObject(propertyEnumType, propertyEnumType!.Members.First().Name, false);
            }

            var clrType = propertyType.Definition.ToClrType();
            if (clrType == null)
                return null;

            // Only Binary maps to an array type here (byte[]), so a Binary property defaults to an
            // empty byte array.
            if (clrType.IsArray && clrType.GetElementType() != null)
                return Array.CreateInstance(clrType.GetElementType()!, 0); ;

            // Checks the property's nullability rather than ignoreNullable. A nullable string
            // stays null even when ignoreNullable is true; only a non-nullable string gets the
            // empty string.
            if (clrType == typeof(string))
                return propertyType.IsNullable ? null : string.Empty;

            // For value types this is the zero value, e.g. 0 for Int32, false for Boolean, an
            // all-zero Guid for Guid. Reference types need a public parameterless constructor, or
            // the call throws.
            return Activator.CreateInstance(clrType);
        }

        return null;
    }

    /// <summary>
    /// Enum defaults use the string as the member name without checking it against the enum's
    /// members. Primitive kinds use the standard Parse methods, which read with the current culture
    /// and throw FormatException or OverflowException on bad input.
    /// </summary>
    public static object? ParseDefaultValue(this IEdmTypeReference propertyType, string defaultValue)
    {
        if (propertyType.IsEnum())
            return new EdmEnumObject(propertyType.Definition as IEdmEnumType, defaultValue, false);

        var primitiveType = propertyType.Definition as IEdmPrimitiveType;
        switch (primitiveType!.PrimitiveKind)
        {
            case EdmPrimitiveTypeKind.Boolean:
                return bool.Parse(defaultValue);


            case EdmPrimitiveTypeKind.Date:
                // Yields a System.DateTime.
                return DateTime.Parse(defaultValue);

            case EdmPrimitiveTypeKind.DateTimeOffset:
                return DateTimeOffset.Parse(defaultValue);

            case EdmPrimitiveTypeKind.Decimal:
                return decimal.Parse(defaultValue);

            case EdmPrimitiveTypeKind.Double:
                return double.Parse(defaultValue);

            case EdmPrimitiveTypeKind.Guid:
                return Guid.Parse(defaultValue);

            case EdmPrimitiveTypeKind.Single:
                return float.Parse(defaultValue);

            case EdmPrimitiveTypeKind.SByte:
                return sbyte.Parse(defaultValue);

            case EdmPrimitiveTypeKind.Int16:
                return short.Parse(defaultValue);

            case EdmPrimitiveTypeKind.Int32:
                return int.Parse(defaultValue);

            case EdmPrimitiveTypeKind.Int64:
                return long.Parse(defaultValue);

            case EdmPrimitiveTypeKind.String:
                return defaultValue;

            case EdmPrimitiveTypeKind.Duration:
                return TimeSpan.Parse(defaultValue);

            case EdmPrimitiveTypeKind.TimeOfDay:
                // Yields the OData TimeOfDay struct, while Duration above yields TimeSpan.
                return TimeOfDay.Parse(defaultValue);

            // Byte, Binary, Stream and the spatial kinds have no case, so their defaults parse to
            // null.
            default:
                return null;
        }
    }

    /// <summary>
    /// The nullable flag is applied to every kind except Untyped and Collection, whose references
    /// are built without it.
    /// </summary>
    public static IEdmTypeReference? ToTypeReference(this IEdmType type, bool nullable)
    {
        // A null type gives null rather than throwing on TypeKind.
        if (type == null)
            return null;

        switch (type.TypeKind)
        {
            case EdmTypeKind.Primitive:
                return ToPrimitiveReference((type as IEdmPrimitiveType)!, nullable);

            case EdmTypeKind.Enum:
                return new EdmEnumTypeReference((type as IEdmEnumType)!, nullable);

            case EdmTypeKind.Untyped:
                // An untyped type that is also structured gets a structured untyped reference. Any
                // other untyped type gets the plain untyped reference.
                var structuredType = type as IEdmStructuredType;
                return structuredType != null ? new EdmUntypedStructuredTypeReference(structuredType) :
                    new EdmUntypedTypeReference((type as IEdmUntypedType)!);

            case EdmTypeKind.Complex:
                return new EdmComplexTypeReference((type as IEdmComplexType)!, nullable);

            case EdmTypeKind.Entity:
                return new EdmEntityTypeReference((type as IEdmEntityType)!, nullable);

            case EdmTypeKind.Collection:
                return new EdmCollectionTypeReference((type as IEdmCollectionType)!);

            case EdmTypeKind.EntityReference:
                return new EdmEntityReferenceTypeReference((type as IEdmEntityReferenceType)!, nullable);

            case EdmTypeKind.TypeDefinition:
                return new EdmTypeDefinitionReference((type as IEdmTypeDefinition)!, nullable);

            // Kinds such as None or Path have no case and return null.
            default:
                return null;
        }
    }

    /// <summary>
    /// Picks the reference subclass that carries each kind's facets: binary, string, decimal,
    /// temporal or spatial. Kinds without facets get the plain primitive reference. None and
    /// unlisted kinds return null.
    /// </summary>
    private static EdmPrimitiveTypeReference? ToPrimitiveReference(IEdmPrimitiveType primitiveType, bool nullable)
    {
        switch (primitiveType.PrimitiveKind)
        {
            case EdmPrimitiveTypeKind.Boolean:
            case EdmPrimitiveTypeKind.Byte:
            case EdmPrimitiveTypeKind.Double:
            case EdmPrimitiveTypeKind.Guid:
            case EdmPrimitiveTypeKind.Int16:
            case EdmPrimitiveTypeKind.Int32:
            case EdmPrimitiveTypeKind.Int64:
            case EdmPrimitiveTypeKind.SByte:
            case EdmPrimitiveTypeKind.Single:
            case EdmPrimitiveTypeKind.Stream:
            case EdmPrimitiveTypeKind.Date:
            case EdmPrimitiveTypeKind.PrimitiveType:
                return new EdmPrimitiveTypeReference(primitiveType, nullable);

            case EdmPrimitiveTypeKind.Binary:
                return new EdmBinaryTypeReference(primitiveType, nullable);

            case EdmPrimitiveTypeKind.String:
                return new EdmStringTypeReference(primitiveType, nullable);

            case EdmPrimitiveTypeKind.Decimal:
                return new EdmDecimalTypeReference(primitiveType, nullable);

            case EdmPrimitiveTypeKind.DateTimeOffset:
            case EdmPrimitiveTypeKind.Duration:
            case EdmPrimitiveTypeKind.TimeOfDay:
                return new EdmTemporalTypeReference(primitiveType, nullable);

            case EdmPrimitiveTypeKind.Geography:
            case EdmPrimitiveTypeKind.GeographyPoint:
            case EdmPrimitiveTypeKind.GeographyLineString:
            case EdmPrimitiveTypeKind.GeographyPolygon:
            case EdmPrimitiveTypeKind.GeographyCollection:
            case EdmPrimitiveTypeKind.GeographyMultiPolygon:
            case EdmPrimitiveTypeKind.GeographyMultiLineString:
            case EdmPrimitiveTypeKind.GeographyMultiPoint:
            case EdmPrimitiveTypeKind.Geometry:
            case EdmPrimitiveTypeKind.GeometryPoint:
            case EdmPrimitiveTypeKind.GeometryLineString:
            case EdmPrimitiveTypeKind.GeometryPolygon:
            case EdmPrimitiveTypeKind.GeometryCollection:
            case EdmPrimitiveTypeKind.GeometryMultiPolygon:
            case EdmPrimitiveTypeKind.GeometryMultiLineString:
            case EdmPrimitiveTypeKind.GeometryMultiPoint:
                return new EdmSpatialTypeReference(primitiveType, nullable);

            default:
                return null;
        }
    }
}

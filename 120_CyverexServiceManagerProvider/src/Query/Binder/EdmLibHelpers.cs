using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Provider.Query.Binder
{
    /// <summary>
    /// Maps CLR types to EDM types and back: primitives through the EDM core model, other types
    /// through the model's CLR type annotations.
    /// </summary>
    internal static class EdmLibHelpers
    {
        private static readonly Dictionary<Type, EdmPrimitiveTypeKind> primitiveKinds = new Dictionary<Type, EdmPrimitiveTypeKind>
        {
            { typeof(string), EdmPrimitiveTypeKind.String },
            { typeof(bool), EdmPrimitiveTypeKind.Boolean },
            { typeof(byte), EdmPrimitiveTypeKind.Byte },
            { typeof(sbyte), EdmPrimitiveTypeKind.SByte },
            { typeof(short), EdmPrimitiveTypeKind.Int16 },
            { typeof(int), EdmPrimitiveTypeKind.Int32 },
            { typeof(long), EdmPrimitiveTypeKind.Int64 },
            { typeof(float), EdmPrimitiveTypeKind.Single },
            { typeof(double), EdmPrimitiveTypeKind.Double },
            { typeof(decimal), EdmPrimitiveTypeKind.Decimal },
            { typeof(Guid), EdmPrimitiveTypeKind.Guid },
            { typeof(DateTimeOffset), EdmPrimitiveTypeKind.DateTimeOffset },
            { typeof(DateTime), EdmPrimitiveTypeKind.DateTimeOffset },
            { typeof(Date), EdmPrimitiveTypeKind.Date },
            { typeof(TimeOfDay), EdmPrimitiveTypeKind.TimeOfDay },
            { typeof(TimeSpan), EdmPrimitiveTypeKind.Duration },
            { typeof(byte[]), EdmPrimitiveTypeKind.Binary },
            { typeof(Stream), EdmPrimitiveTypeKind.Stream },
            { typeof(char), EdmPrimitiveTypeKind.String },
            { typeof(ushort), EdmPrimitiveTypeKind.Int32 },
            { typeof(uint), EdmPrimitiveTypeKind.Int64 },
            { typeof(ulong), EdmPrimitiveTypeKind.Int64 },
        };

        public static IEdmPrimitiveType GetEdmPrimitiveTypeOrNull(Type clrType)
        {
            var type = Nullable.GetUnderlyingType(clrType) ?? clrType;
            if (primitiveKinds.TryGetValue(type, out var kind))
            {
                return EdmCoreModel.Instance.GetPrimitiveType(kind);
            }

            return typeof(Stream).IsAssignableFrom(type) ? EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.Stream) : null;
        }

        public static IEdmType GetEdmType(IEdmModel model, Type clrType)
        {
            var primitive = GetEdmPrimitiveTypeOrNull(clrType);
            if (primitive != null)
            {
                return primitive;
            }

            var type = Nullable.GetUnderlyingType(clrType) ?? clrType;
            var found = model.SchemaElements.OfType<IEdmType>()
                .FirstOrDefault(n => model.GetAnnotationValue<ClrTypeAnnotation>(n)?.ClrType == type)
                ?? model.FindDeclaredType(type.FullName);
            if (found != null)
            {
                return found;
            }

            // A sequence maps to a collection of its element's EDM type.
            var element = type != typeof(string) ? type.GetInterfaces().Append(type)
                .FirstOrDefault(n => n.IsGenericType && n.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0] : null;
            IEdmTypeReference elementType = (element != null ? GetEdmType(model, element) : null) switch
            {
                IEdmPrimitiveType n => EdmCoreModel.Instance.GetPrimitive(n.PrimitiveKind, true),
                IEdmEntityType n => new EdmEntityTypeReference(n, true),
                IEdmComplexType n => new EdmComplexTypeReference(n, true),
                IEdmEnumType n => new EdmEnumTypeReference(n, true),
                _ => null,
            };
            return elementType != null ? EdmCoreModel.GetCollection(elementType).Definition : null;
        }

        public static Type GetClrType(IEdmModel model, IEdmType type)
        {
            if (type is IEdmPrimitiveType primitive)
            {
                return primitiveKinds.FirstOrDefault(n => n.Value == primitive.PrimitiveKind).Key;
            }

            return model.GetAnnotationValue<ClrTypeAnnotation>(type)?.ClrType;
        }
    }
}

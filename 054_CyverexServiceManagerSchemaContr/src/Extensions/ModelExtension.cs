/*
 * Extension helpers that find entity, complex and enum types in an OData EDM model and walk the
 * BaseType chain of structured types. Lookups scan SchemaElements in order and return the first
 * match or null, and the enum lookups match the CLR type in ClrTypeAnnotation rather than a name.
 * The hierarchy helpers follow BaseType until it is null, and GetBaseHierarchy builds on
 * GetBaseTypes.
 */
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Extensions
{
    public static class ModelExtension
    {
        public static IEdmEntityType GetEntityType(this IEdmModel model, string name)
        {
            // The name is matched case-insensitively against either the short or the qualified
            // name, so "person" finds ns.Person. When two namespaces share a short name, the first
            // in schema order wins.
            return model.SchemaElements.OfType<IEdmEntityType>().FirstOrDefault(item => string.Compare(item.Name, name, true) == 0 || string.Compare(item.FullTypeName(), name, true) == 0);
        }

        public static IEdmComplexType GetComplexType(this IEdmModel model, string name)
        {
            // Only the full name is compared here, so a short name alone finds nothing.
            return model.SchemaElements.OfType<IEdmComplexType>().FirstOrDefault(item => string.Compare(item.FullTypeName(), name, true) == 0);
        }

        public static IEdmEnumType? GetEnumType<T>(this IEdmModel model)
        {
            var type = typeof(T);
            // An enum with no ClrTypeAnnotation can never match.
            var matches = model.SchemaElements.OfType<IEdmEnumType>()
                .Where(a => model.GetAnnotationValue<ClrTypeAnnotation>(a)?.ClrType == type);
            if (matches is null)
            {
                return null;
            }
            return matches.FirstOrDefault();
        }

        public static IEdmEnumTypeReference? GetEnumTypeReference<T>(this IEdmModel model, bool nullable = false)
        {
            var type = model.GetEnumType<T>();
            if (type is null)
            {
                return null;
            }
            return new EdmEnumTypeReference(type, nullable);
        }

        public static IEdmEntityType GetEntityType<T>(this IEdmModel model)
        {
            // Only the short CLR name is passed, so namespaces are ignored.
            return model.GetEntityType(typeof(T).Name);
        }

        public static bool HasDeclaredProperty(this IEdmStructuredType? type, string propertyName)
        {
            // Inherited properties are not checked, and names compare case-sensitively.
            return type?.DeclaredProperties.Any(p => p.Name == propertyName) == true;
        }

        public static bool IsEqualOrDerivedFrom(this IEdmStructuredType? type, string typeName)
        {
            return type != null && (typeName == type.FullTypeName() ||
                   (type.BaseType?.IsEqualOrDerivedFrom(typeName) ?? false));
        }

        public static int GetHierarchyDepth(this IEdmStructuredType? type)
        {
            if (type is null)
            {
                return 0;
            }
            // For C : B : A, depth starts at 1 for C and ends at 3; null gives 0.
            var depth = 1;
            while (type?.BaseType is not null)
            {
                depth++;
                type = type.BaseType;
            }
            return depth;
        }
        public static bool IsEqualOrDerivedFrom(this IEdmStructuredType? childType, IEdmStructuredType? baseType)
        {
            if (baseType == null || childType == null)
                return false;
            // The == operator on these interfaces compares references, not type names.
            if (baseType == childType)
                return true;
            if (childType == baseType)
                return true;
            if (childType?.BaseType is null)
            {
                return false;
            }
            return childType.BaseType == baseType || IsEqualOrDerivedFrom(childType.BaseType, baseType);
        }

        public static bool IsDerivedFrom(this IEdmStructuredType? childType, IEdmStructuredType? baseType)
        {
            // A type is not derived from itself.
            if (childType?.BaseType is null)
            {
                return false;
            }
            return childType.BaseType == baseType || IsDerivedFrom(childType.BaseType, baseType);
        }

        public static IEnumerable<IEdmStructuredType> GetBaseTypes(this IEdmStructuredType childType)
        {
            if (childType?.BaseType is null)
            {
                return Array.Empty<IEdmStructuredType>();
            }
            // The nearest base comes first, so for C : B : A this gives [B, A].
            var baseTypes = new List<IEdmStructuredType>();
            while (childType?.BaseType is not null)
            {
                baseTypes.Add(childType.BaseType);
                childType = childType.BaseType;
            }
            return baseTypes;
        }

        public static IEnumerable<IEdmStructuredType> GetBaseHierarchy(this IEdmStructuredType childType)
        {
            var baseHierarchy = new List<IEdmStructuredType>() { childType };
            baseHierarchy.AddRange(childType.GetBaseTypes());
            // Reversing [C, B, A] puts the root first: [A, B, C].
            baseHierarchy.Reverse();
            return baseHierarchy;
        }

        public static IEdmProperty? CreatePrimitiveProperty(this IEdmStructuredType structuredType, string name, string propertyType)
        {

            // An unknown name, or one naming a non-primitive type such as a complex type, gives
            // null.
            if (EdmCoreModel.Instance.FindDeclaredType(propertyType) is not IEdmPrimitiveType primitiveType)
            {
                return null;
            }
            // The property is nullable and is not added to structuredType here.
            return new EdmStructuralProperty(structuredType, name, new EdmPrimitiveTypeReference(primitiveType, true));
        }

        /// <summary>
        /// The name of the member at position <paramref name="index"/> of the property's enum type.
        /// </summary>
        public static string GetEnumTypeMember(this IEdmProperty property, int index)
        {
            // Members are taken in declaration order. A non-enum type throws InvalidCastException,
            // and an index out of range throws ArgumentOutOfRangeException.
            return ((IEdmEnumType)property.Type.Definition).Members.ElementAt(index).Name;
        }
    }
}

/*
 * Shared lookup helpers for converters that walk the EDM schema: property maps per structured
 * type, the CLR type behind an enum, and nullable type references by name. Each lookup is memoised
 * in a concurrent dictionary held by the instance, and nothing shown ever removes an entry, so a
 * result, including null or an empty map, stays fixed after the first call for that key.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;
namespace Cyverex.ServiceManager.Provider.Serialization;

public abstract class BaseGraphConverter
{
    #region Field(s)
    /// <summary>
    /// One shared instance is handed out for every unresolvable type, so callers must not add to
    /// it.
    /// </summary>
    protected readonly Dictionary<string, IEdmProperty> EmptyProps = new();
    private readonly ILog logger;
    private readonly ISchema schema;
    /// <summary>
    /// Keyed by the type object, separate from namedTypeCache, so the same type looked up by object
    /// and by name is loaded twice.
    /// </summary>
    private readonly ConcurrentDictionary<IEdmStructuredType, Dictionary<string, IEdmProperty>> typeCache;
    private readonly ConcurrentDictionary<string, Dictionary<string, IEdmProperty>> namedTypeCache;
    /// <summary>
    /// Both GetEnumClrType overloads fill this one cache keyed by element type, so whichever
    /// overload computes a type first decides the value both later return.
    /// </summary>
    private readonly ConcurrentDictionary<IEdmType, Type> enumClrTypes;
    private readonly ConcurrentDictionary<string, IEdmTypeReference> typeRefs;
    #endregion
    #region Init
    protected BaseGraphConverter(ILog logger, ISchema schema)
    {
        this.logger = logger;
        this.schema = schema;

        // Init all caches.
        this.typeCache = new ConcurrentDictionary<IEdmStructuredType, Dictionary<string, IEdmProperty>>();
        this.namedTypeCache = new ConcurrentDictionary<string, Dictionary<string, IEdmProperty>>();
        this.enumClrTypes = new ConcurrentDictionary<IEdmType, Type>();
        this.typeRefs = new ConcurrentDictionary<string, IEdmTypeReference>();
    }
    #endregion
    #region Member(s)
    /// <summary>
    /// Collection types are reduced to their element type first, and a type without a
    /// ClrEnumMemberAnnotation is cached as null, which marks it as not an enum.
    /// </summary>
    protected Type GetEnumClrType(IEdmType typeDef)
    {
        if (typeDef is null)
        {
            return null;
        }
        typeDef = typeDef.AsElementType();
        return this.enumClrTypes.GetOrAdd(typeDef, _ =>
        {
            // Not an enum.
            if (this.schema.Model.GetAnnotationValue<ClrEnumMemberAnnotation>(typeDef) is null)
            {
                return null;
            }

            // Type annotation.
            var typeAnnotation = this.schema.Model.GetAnnotationValue<ClrTypeAnnotation>(typeDef);
            if (typeAnnotation.ClrType is not null)
            {
                return typeAnnotation.ClrType;
            }

            // I don't see any other way how we could figure out the CLR
            // type for this type (as the addon did not declare this).
            return null;
        });
    }
    /// <summary>
    /// Beyond the type annotation this overload falls back to the property's
    /// ClrPropertyInfoAnnotation, and failing that, to reflection on the declaring type's CLR type
    /// by the EDM property name, returning that property's declared type.
    /// </summary>
    protected Type GetEnumClrType(IEdmProperty property)
    {
        if (property is null)
        {
            return null;
        }

        var typeDef = property.Type.Definition.AsElementType();
        return this.enumClrTypes.GetOrAdd(typeDef, _ =>
        {
            // Not an enum.
            if (this.schema.Model.GetAnnotationValue<ClrEnumMemberAnnotation>(typeDef) is null)
            {
                return null;
            }

            // Type annotation.
            var typeAnnotation = this.schema.Model.GetAnnotationValue<ClrTypeAnnotation>(typeDef);
            if (typeAnnotation.ClrType is not null)
            {
                return typeAnnotation.ClrType;
            }

            // Property annotation.
            var pInfo = this.schema.Model.GetAnnotationValue<ClrPropertyInfoAnnotation>(property)?.ClrPropertyInfo;
            if (pInfo is null)
            {
                // Try to acquire property info by ourselves.
                typeAnnotation = this.schema.Model.GetAnnotationValue<ClrTypeAnnotation>(property.DeclaringType);
                pInfo = typeAnnotation.ClrType.GetProperty(property.Name);
            }

            // Done.
            return pInfo.PropertyType;
        });
    }
    /// <summary>
    /// A leading '#' is stripped, so "#NS.Ticket" and "NS.Ticket" resolve the same type but are
    /// cached under separate keys. Null results are stored too, so a name unknown at first lookup
    /// keeps returning null.
    /// </summary>
    protected IEdmTypeReference GetTypeRef(string typeName)
    {
        // Verify.
        if (string.IsNullOrEmpty(typeName)) { return null; }

        return this.typeRefs.GetOrAdd(typeName, _ =>
        {
            IEdmType edmType;
            if (typeName.StartsWith('#'))
            {
                edmType = this.schema.GetEdmType(typeName[1..]);
            }
            else
            {
                edmType = this.schema.GetEdmType(typeName);
            }
            if (edmType is null) { return null; }

            // Lift to nullable type.
            return edmType.ToTypeReference(true);
        });
    }
    /// <summary>
    /// A null type gets a new empty dictionary that is not cached.
    /// </summary>
    [SuppressMessage("Performance", "HAA0101:Array allocation for params parameter", Justification = "If you have cache hits this is never called.")]
    protected Dictionary<string, IEdmProperty> GetTypeProps(IEdmStructuredType type)
    {
        if (type is null)
        {
            return new Dictionary<string, IEdmProperty>();
        }

        return this.typeCache.GetOrAdd(type, LoadTypeProps);
    }
    /// <summary>
    /// An unknown name resolves to a null structured type, so EmptyProps is cached for that name.
    /// </summary>
    protected Dictionary<string, IEdmProperty> GetTypeProps(string typeName)
    {
        return this.namedTypeCache.GetOrAdd(typeName, _ =>
        {
            var type = this.schema.GetStructuredType(typeName);
            return LoadTypeProps(type);
        });
    }
    protected Dictionary<string, IEdmProperty> LoadTypeProps(IEdmStructuredType type)
    {
        if (type is not null)
        {
            // Keys ignore case, so "title" finds the "Title" property, and two properties whose
            // names differ only by case make ToDictionary throw.
            return this.schema.GetProperties(type).ToDictionary(item => item.Name, item => item, StringComparer.OrdinalIgnoreCase);
        }
        return this.EmptyProps;
    }
    #endregion
}

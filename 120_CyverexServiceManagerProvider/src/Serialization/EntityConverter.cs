/*
 * Converts OData EDM objects (entities, complex objects, enum objects and their collections) into
 * GraphObject property maps and back. The EDM-to-graph path recurses through CreateGraph,
 * CopyProperty and ConvertEdmCollection over each object's changed properties. The graph-to-EDM
 * path runs GraphToEntity or ConvertComplexObject into SetObjectProps, which dispatches each value
 * through SetProperty, ConvertCollection and SetDynamicProperties. Concrete types are resolved
 * from the schema, and a graph's "objectType" value can replace the type the caller passed. Every
 * write into an EDM object goes through the three-argument SetProperty. Most conversion failures
 * are logged as warnings, and the property is skipped or a null or false result is returned
 * instead of throwing.
 */
using System.Collections;
using System.Numerics;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.AspNet.OData;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.Spatial;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Provider.Serialization;

public class EntityConverter : BaseGraphConverter, IApiEntityConverter
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IModelHelper modelHelper;
    /// <summary>
    /// Fallback type for callers that pass a null entity type; it is looked up once, at
    /// construction, under the name "cyverex.graph.entity".
    /// </summary>
    private readonly IEdmEntityType defaultEntityType;

    public EntityConverter(ILog logger, ISchema schema, IModelHelper modelHelper)
        : base(logger, schema)
    {
        this.logger = logger;
        this.schema = schema;
        this.modelHelper = modelHelper;
        defaultEntityType = schema.GetEntityType("cyverex.graph.entity");
    }

    /// <summary>
    /// preserveObjectType is false here, so the top-level graph gets "objectType" only when the
    /// object's actual type differs from its expected type.
    /// </summary>
    public GraphObject Convert(EdmEntityObject source)
    {
        return CreateGraph(source, false);
    }

    public EdmEntityObject Convert(GraphObject source, IEdmEntityType entityType)
    {
        return GraphToEntity(source, entityType ?? defaultEntityType);
    }

    /// <summary>
    /// Every item is converted with the same type, or with the default type when none is given; an
    /// empty source yields an empty but typed collection.
    /// </summary>
    public EdmEntityObjectCollection Convert(IEnumerable<GraphObject> source, IEdmEntityType entityType)
    {
        var result = new EdmEntityObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(new EdmEntityTypeReference(entityType ?? defaultEntityType, false))));
        foreach (var item in source)
            result.Add(Convert(item, entityType ?? defaultEntityType));
        return result;
    }

    /// <summary>
    /// Returns false for anything that is not an EdmEnumObject. With a CLR enum type, the literal
    /// is parsed case-insensitively into that enum. Without one, the raw literal string itself is
    /// the result. Exceptions are logged and reported as false.
    /// </summary>
    private bool TryGetEnumValue(object inputValue, Type? clrEnumType, out object enumValue)
    {
        enumValue = null;

        try
        {
            var inputEnum = inputValue as EdmEnumObject;
            if (inputEnum == null)
                return false;

            if (clrEnumType != null)
                return Enum.TryParse(clrEnumType, inputEnum.Value, true, out enumValue);

            enumValue = inputEnum.Value;
            return true;
        }
        catch (Exception e)
        {
            logger.Warn("Failed to retrieve a enum value.", e);
        }

        return false;
    }

    /// <summary>
    /// A DateTime becomes a DateTimeOffset with zero offset, because EDM date-time values are
    /// offset-based. Local times are shifted to UTC first; otherwise the zero-offset constructor
    /// would reject a Local value whose zone offset is not zero. For example, 10:00 Local at UTC+2
    /// becomes 08:00+00:00. Utc and Unspecified values keep their clock time. Other values pass
    /// through unchanged.
    /// </summary>
    private object PrepareOdataValue(object value)
    {
        try
        {
            if (value is DateTime vDateTime)
            {
                if (vDateTime.Kind == DateTimeKind.Local)
                    vDateTime = vDateTime.ToUniversalTime();
                value = new DateTimeOffset(vDateTime, TimeSpan.Zero);
            }
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to convert response value {value}", e);
        }

        return value;
    }

    private GraphObject? CreateGraph(IEdmObject? source, bool preserveObjectType)
    {
        // Only structured objects (entities and complex objects) can become graphs; anything else
        // is logged and yields null.
        if (source is not EdmStructuredObject entity)
        {
            logger.Warn($"Unable to convert type {source.GetType()}");
            return null;
        }

        GraphObject result = null;

        result ??= new GraphObject();

        var propsDict = GetTypeProps(entity.ActualEdmType);
        // Only properties reported as changed are copied. A declared property supplies its own
        // name and type; an undeclared (dynamic) name is copied with a null property type.
        foreach (var changedPropName in entity.GetChangedPropertyNames())
        {
            propsDict.TryGetValue(changedPropName, out var propType);
            var propName = propType?.Name ?? changedPropName;

            var propValue = entity.GetPropValue(propName, propType);
            CopyProperty(propValue, propName, result, propType);
        }

        // Because && binds tighter than ||, the type name is written either when
        // preserveObjectType is set, or when the graph has no objectType yet and the actual type
        // is a different (derived) type than expected. GraphToEntity and ConvertComplexObject read
        // this key back to restore the type.
        if (preserveObjectType || result.IsValueSet("objectType") == false && entity.ActualEdmType != entity.ExpectedEdmType)
            result.Set("objectType", entity.ActualEdmType.FullTypeName(), false);

        return result;
    }

    /// <summary>
    /// The branch order matters. Nested structured objects come first, then collections (declared,
    /// or any IList value), then declared enums, and finally plain values. Nested objects keep
    /// their type name only when there is no declared property, because a dynamic value has no
    /// schema type to restore it from.
    /// </summary>
    private void CopyProperty(object value, string name, GraphObject target, IEdmProperty property)
    {
        if (value is EdmComplexObject or EdmEntityObject)
        {
            var itemValue = CreateGraph(value as IEdmObject, property == null);
            target.Set(name, itemValue, false);
            return;
        }

        // Parsed as (declared collection) || (runtime IList), so dynamic lists also take the
        // collection path.
        if (property != null && property.Type.IsCollection() || value is IList)
        {
            var vCollectionValue = ConvertEdmCollection(property, value as IList);
            target.Set(name, vCollectionValue, false);
            return;
        }

        if (property != null && property.Type.IsEnum())
        {
            // An enum value that cannot be read is left out of the graph rather than stored as
            // null.
            if (TryGetEnumValue(value, GetEnumClrType(property), out var enumValue))
                target.Set(name, enumValue, false);
        }
        else
        {
            target.Set(name, value, true);
        }
    }

    /// <summary>
    /// The element type comes from the declared property. When there is none, the first element
    /// decides the branch, so a mixed list follows its first item. Returns a GraphObject array, an
    /// enum or string array, a byte array or a typed primitive array. It returns null, after a
    /// warning, when no element type can be found.
    /// </summary>
    private IEnumerable? ConvertEdmCollection(IEdmProperty? property, IList values)
    {
        var itemType = property?.Type.Definition.AsElementType();
        if (itemType != null && (itemType.TypeKind == EdmTypeKind.Complex || itemType.TypeKind == EdmTypeKind.Entity) ||
            values.Count > 0 && values[0] is EdmStructuredObject)
            return values.OfType<EdmStructuredObject>().Select(item => CreateGraph(item, property == null)).ToArray();

        if (itemType != null && itemType.TypeKind == EdmTypeKind.Enum ||
            values.Count > 0 && values[0] is EdmEnumObject)
        {
            // Without a property this reads values[0], which the branch condition guarantees is an
            // EdmEnumObject when itemType is null.
            var clrEnumType = property != null ? GetEnumClrType(property) : GetEnumClrType((values[0] as EdmEnumObject).GetEdmType().Definition);
            // With no CLR enum type, the literals are stored as strings. Items that cannot be read
            // become null, which in an enum-typed array leaves the enum's default value.
            var collectionValue = Array.CreateInstance(clrEnumType ?? typeof(string), values.Count);
            for (var index = 0; index < collectionValue.Length; index++)
            {
                if (TryGetEnumValue(values[index], clrEnumType, out var enumValue))
                    collectionValue.SetValue(enumValue, index);
                else
                    collectionValue.SetValue(null, index);
            }

            return collectionValue;
        }

        if (property?.Type.IsBinary() == true)
            return values.OfType<byte>().ToArray();

        if (itemType != null && itemType.TypeKind == EdmTypeKind.Primitive || itemType == null)
        {
            // For an undeclared list, the element type comes from the list itself (see
            // GetCollectionElementType), and the values are copied into a new array of that type.
            var clrType = itemType != null ? itemType.ToClrType() : GetCollectionElementType(values);
            if (clrType != null)
            {
                var collectionValue = Array.CreateInstance(clrType, values.Count);
                for (var index = 0; index < collectionValue.Length; index++)
                    collectionValue.SetValue(values[index], index);
                return collectionValue;
            }
        }

        logger.Warn($"Failed to convert a collection. {property?.Name}");

        return null;
    }

    /// <summary>
    /// Uses the runtime type of the first element when there is one. An empty list falls back to
    /// its array element type or its first generic argument; for example, an empty List&lt;int&gt;
    /// gives int. Returns null otherwise.
    /// </summary>
    private static Type GetCollectionElementType(IList collection)
    {
        if (collection.Count > 0)
            return collection[0].GetType();

        var collectionType = collection.GetType();

        if (collectionType.HasElementType)
            return collectionType.GetElementType();

        if (collectionType.IsGenericType)
            return collectionType.GetGenericArguments()[0];

        return null;
    }

    private EdmEntityObject GraphToEntity(GraphObject entity, IEdmEntityType entityType)
    {
        // An "objectType" value in the graph picks a more specific entity type when the schema
        // knows it; an unknown name keeps the passed type.
        var entityTypeSchema = entity.Get("objectType", default(string));
        if (entityTypeSchema != null)
            entityType = schema.GetEntityType(entityTypeSchema) ?? entityType;

        var eEntity = new EdmEntityObject(entityType);

        SetObjectProps(entity, entityType, GetTypeProps(entityType), eEntity);

        return eEntity;
    }

    /// <summary>
    /// Items that cannot be converted are dropped. Without a complex type, the type of the first
    /// converted item is used, so an empty or fully failed source returns null.
    /// </summary>
    public EdmComplexObjectCollection ConvertComplexCollection(IEnumerable<GraphObject> source, IEdmComplexType complexType)
    {
        var target = source
            .Select(item => ConvertComplexObject(item, complexType))
            .Where(item => item != null)
            .ToArray();
        if (complexType == null)
        {
            var edmObject = target.FirstOrDefault();
            complexType = edmObject?.GetEdmType()?.Definition as IEdmComplexType;
            if (complexType == null)
                return null;
        }

        return new EdmComplexObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(complexType, true))), target);
    }

    public EdmComplexObject ConvertComplexObject(GraphObject entity, IEdmComplexType complexType)
    {
        // As in GraphToEntity, a known "objectType" name overrides the passed complex type.
        var objectTypeRaw = entity.Get("objectType", default(string));
        if (objectTypeRaw != null)
            complexType = schema.GetStructuredType(objectTypeRaw) as IEdmComplexType ?? complexType;

        var entityTypeProps = GetTypeProps(complexType);

        // Removes "objectType" from the caller's graph when the resolved type does not declare it.
        // Otherwise, on an open type, SetDynamicProperties would copy it as a dynamic property.
        // The key is removed even when the method then returns null.
        if (objectTypeRaw != null && (entityTypeProps.ContainsKey("objectType") == false))
            entity.Remove("objectType");

        if (complexType == null)
            return null;

        var eEntity = new EdmComplexObject(complexType);

        SetObjectProps(entity, complexType, GetTypeProps(complexType), eEntity);

        return eEntity;
    }

    /// <summary>
    /// Writes into result in this order: declared properties, then stream properties set to null,
    /// then dynamic properties for open types, then defaults for unset non-nullable enums.
    /// </summary>
    private void SetObjectProps(GraphObject source, IEdmStructuredType targetType, Dictionary<string, IEdmProperty> edmProps, EdmStructuredObject result)
    {
        foreach (var prop in source)
        {
            // A key carrying the history "modified" postfix is matched to its base property's
            // type, but the value is still written under the original key.
            edmProps.TryGetValue(prop.Key, out var propType);
            if (propType == null)
                edmProps.TryGetValue(HistoryRecordProps.RemoveModifiedPostfix(prop.Key), out propType);
            if (propType != null)
                SetProperty(prop.Value, result, propType.Type, prop.Key);
        }

        var nested = edmProps.Where(item => item.Value.Type.IsStream()).ToArray();
        foreach (var item in nested)
            SetProperty(result, item.Value.Name, null);

        SetDynamicProperties(source, targetType, result);

        // Non-nullable enum properties missing from the graph get the CLR enum's default (numeric
        // 0), so the object never leaves them unset. They are skipped when no CLR enum type is
        // known.
        var nulls = edmProps.Where(item => item.Value.Type.IsEnum() && !source.IsValueSet(item.Key) && !item.Value.Type.IsNullable).ToArray();
        foreach (var item in nulls)
        {
            var enumType = GetEnumClrType(item.Value);
            if (enumType != null)
                SetProperty(result, item.Key, Activator.CreateInstance(enumType));
        }
    }

    /// <summary>
    /// Dispatches on the EDM type definition. Complex and entity types need a GraphObject value and
    /// recurse into ConvertComplexObject or GraphToEntity; otherwise they warn and return false.
    /// Enums are normalised by GetEdmEnumValue, collections go to ConvertCollection, and primitives
    /// are written as they are.
    /// </summary>
    private bool SetProperty(object value, EdmStructuredObject result, IEdmTypeReference typeRef, string propName)
    {
        var type = typeRef.Definition;
        if (type is IEdmComplexType complexType)
        {
            if (value is GraphObject map)
                return SetProperty(result, propName, ConvertComplexObject(map, complexType));

            logger.Warn($"Failed to serialize {propName} Type: {value?.GetType()}");
            return false;
        }

        if (type is IEdmEntityType entityType)
        {
            if (value is GraphObject map)
                return SetProperty(result, propName, GraphToEntity(map, entityType));

            logger.Warn($"Failed to serialize {propName} Type: {value?.GetType()}");
            return false;
        }

        if (type is IEdmEnumType)
        {
            var enumValue = GetEdmEnumValue(typeRef, value, GetEnumClrType(type));
            if (enumValue == null)
                return false;
            return SetProperty(result, propName, enumValue);
        }

        if (type.TypeKind == EdmTypeKind.Collection)
            return ConvertCollection(result, typeRef, propName, value as ICollection);

        return SetProperty(result, propName, value);
    }

    /// <summary>
    /// Only open types accept undeclared properties. Each extra key is typed in order of
    /// preference: a property of the type named by the graph's "nestedType" value (postfix-stripped
    /// as in SetObjectProps), then a per-property OData type name stored in the graph under
    /// PropName.MakeOdataType(key), and finally SetDynamicProperty's runtime inspection.
    /// </summary>
    private void SetDynamicProperties(GraphObject graph, IEdmStructuredType entityType, EdmStructuredObject result)
    {
        if (entityType.IsOpen == false)
            return;

        Dictionary<string, IEdmProperty> nestedType = null;
        var nestedTypeName = graph.Get("nestedType", string.Empty);
        if (string.IsNullOrEmpty(nestedTypeName) == false)
            nestedType = GetTypeProps(nestedTypeName);

        var mainTypeProps = GetTypeProps(entityType);

        var dynamicProps = graph.Properties.Where(item => mainTypeProps.ContainsKey(item.Key) == false);
        foreach (var prop in dynamicProps)
        {
            if (nestedType != null)
            {
                nestedType.TryGetValue(prop.Key, out var propType);
                if (propType == null)
                    nestedType.TryGetValue(HistoryRecordProps.RemoveModifiedPostfix(prop.Key), out propType);
                if (propType != null)
                {
                    SetProperty(prop.Value, result, propType.Type, prop.Key);
                    continue;
                }
            }

            var propODataType = graph.Get(PropName.MakeOdataType(prop.Key), default(string));
            if (propODataType != null)
            {
                var edmType = GetTypeRef(propODataType);
                if (edmType != null)
                {
                    SetProperty(prop.Value, result, edmType, prop.Key);
                    continue;
                }
            }

            SetDynamicProperty(result, prop.Key, prop.Value);
        }
    }

    /// <summary>
    /// Returns false for a non-collection value.
    /// </summary>
    private bool ConvertCollection(EdmStructuredObject result, IEdmTypeReference typeRef, string propName, ICollection input)
    {
        if (input == null)
            return false;

        var items = input.Cast<object>();
        var itemType = typeRef.AsCollection().ElementType();
        if (itemType is IEdmComplexTypeReference)
        {
            var objType = itemType.Definition as IEdmComplexType;
            // An empty list, or one whose first item is a GraphObject, becomes a typed complex
            // collection in which non-graph items are dropped. Any other list is stored as a plain
            // object array.
            if (items.Any() == false || items.FirstOrDefault() is GraphObject)
            {
                var target = items.OfType<GraphObject>()
                    .Select(item => ConvertComplexObject(item, objType)).ToArray();
                var complexCollection = new EdmComplexObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(itemType as IEdmComplexTypeReference)), target);
                return SetProperty(result, propName, complexCollection);
            }

            return SetProperty(result, propName, items.ToArray());
        }

        if (itemType is IEdmEntityTypeReference)
        {
            var objType = itemType.Definition as IEdmEntityType;
            var target = items.OfType<GraphObject>()
                .Select(item => GraphToEntity(item, objType)).ToArray();
            // An empty entity list is not written; it falls through to the warning at the end and
            // returns false.
            if (target.Any())
            {
                var entityCollection = new EdmEntityObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(itemType as IEdmEntityTypeReference)), target);
                return SetProperty(result, propName, entityCollection);
            }
        }
        else if (itemType is IEdmEnumTypeReference)
        {
            // When no CLR enum type is known, items become EdmEnumObject literals. Longs are
            // mapped through the EDM enum's members, Enum values use their name and strings are
            // taken as they are; items of any other type are silently dropped.
            var objEnumType = GetEnumClrType(typeRef.Definition);
            if (objEnumType == null)
            {
                var enumCollection = Array.Empty<EdmEnumObject>();
                var enumType = itemType as IEdmEnumTypeReference;

                if (items.Any())
                {
                    enumCollection = items.Select(item =>
                    {
                        if (item is long lValue)
                            return EnumHelper.ToStringLiteral(enumType, lValue);
                        if (item is Enum eValue)
                            return eValue.ToString();
                        if (item is string sValue)
                            return sValue;

                        return null;
                    }).Where(literal => literal != null)
                    .Select(literal => new EdmEnumObject(enumType, literal))
                    .ToArray();
                }

                var odataEnum = new EdmEnumObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(enumType)), enumCollection);
                return SetProperty(result, propName, odataEnum);
            }
            else
            {
                // With a CLR enum type, each item is normalised by GetEdmEnumValue. An item that
                // cannot be read sets null, which leaves that element at the enum default.
                var itemsArray = Array.CreateInstance(objEnumType, items.Count());
                var index = 0;
                foreach (var item in items)
                    itemsArray.SetValue(GetEdmEnumValue(typeRef, item, objEnumType), index++);
                return SetProperty(result, propName, itemsArray);
            }
        }
        else
        {
            var count = items.Count();
            // An empty primitive list counts as success without writing anything, so the property
            // stays unset.
            if (count == 0)
                return true;

            var clrType = itemType.Definition.ToClrType();

            var itemsArray = Array.CreateInstance(clrType, count);
            var index = 0;
            // Guid arrays also accept string items, which are parsed into Guids; other element
            // types must already match the CLR type.
            if (clrType == typeof(Guid))
            {
                foreach (var item in items)
                    itemsArray.SetValue(item is string sItem ? Guid.Parse(sItem) : item, index++);
            }
            else
            {
                foreach (var item in items)
                    itemsArray.SetValue(item, index++);
            }

            return SetProperty(result, propName, itemsArray);
        }

        logger.Warn($"Unable to serialize collection {propName}");
        return false;
    }

    /// <summary>
    /// Handles values with no schema type. A GraphObject becomes a complex object typed by its own
    /// "objectType". A GraphObject sequence becomes a complex collection. A JToken is skipped. A
    /// collection is kept only when the model helper classes it as primitive. Anything else is
    /// written as it is.
    /// </summary>
    private void SetDynamicProperty(EdmStructuredObject targetObject, string name, object value)
    {
        if (value is GraphObject graphObject)
        {
            SetProperty(targetObject, name, ConvertComplexObject(graphObject, null));
            return;
        }

        if (value is IEnumerable<GraphObject> enumerableObject)
        {
            SetProperty(targetObject, name, ConvertComplexCollection(enumerableObject, null));
            return;
        }

        if (value is JToken)
        {
            logger.Warn($"JToken {name} is omitted. Type: {value?.GetType()} Value: {value}");
            return;
        }

        if (value is ICollection collection)
        {
            if (modelHelper.IsPrimitiveCollection(collection))
            {
                SetProperty(targetObject, name, value);
                return;
            }

            logger.Warn($"Collection {name} is omitted. Type: {value?.GetType()}");
            return;
        }

        SetProperty(targetObject, name, value);
    }

    /// <summary>
    /// Every write into an EDM object ends here, so DateTime normalisation applies to declared and
    /// dynamic values alike. A rejected value is logged and reported as false.
    /// </summary>
    private bool SetProperty(EdmStructuredObject targetObject, string name, object value)
    {
        if (targetObject.TrySetPropertyValue(name, PrepareOdataValue(value)) == false)
        {
            logger.Warn($"Unable to set property {name}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the value in the form the target expects, or null when it cannot be read. With a CLR
    /// enum type, an Enum is returned as it is and a string is parsed case-sensitively. A number
    /// must match a defined member: for an enum with members 0 and 1, the value 5 gives null.
    /// Without a CLR type, the literal is wrapped in an EdmEnumObject, with numbers mapped through
    /// the EDM members. Any exception also yields null.
    /// </summary>
    private object GetEdmEnumValue(IEdmTypeReference typeRef, object value, Type clrEnumType)
    {
        if (value == null)
            return null;

        try
        {
            if (clrEnumType != null)
            {
                if (value is Enum)
                    return value;

                if (value is string && Enum.TryParse(clrEnumType, value as string, out var valueResolved))
                    return valueResolved;

                if (Enum.IsDefined(clrEnumType, System.Convert.ChangeType(value, Enum.GetUnderlyingType(clrEnumType))))
                    return Enum.ToObject(clrEnumType, value);

                return null;
            }

            var enumType = typeRef.AsEnum();
            string enumValue = null;
            if (value is string)
                enumValue = value as string;
            else if (value is Enum)
                enumValue = value.ToString();
            else if (value is long lValue)
                enumValue = EnumHelper.ToStringLiteral(enumType, lValue);
            else if (value is not long)
                enumValue = EnumHelper.ToStringLiteral(enumType, (long)System.Convert.ChangeType(value, typeof(long)));
            return enumValue != null ? new EdmEnumObject(enumType, enumValue) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads an EdmEnumObject through its EDM enum definition, matching the literal
    /// case-insensitively. It returns false when that definition is not an EdmEnumType. Any other
    /// input is converted to long, so 3 or "3" gives 3; a failed conversion is logged and returns
    /// false with 0.
    /// </summary>
    private bool TryGetEnumLongValue(object inputValue, out long enumValue)
    {
        enumValue = 0;
        try
        {
            if (inputValue is EdmEnumObject inputEnum)
            {
                if (inputEnum.GetEdmType().AsEnum().Definition is EdmEnumType enumTypeDef)
                    return enumTypeDef.TryParseEnum(inputEnum.Value, true, out enumValue);

                return false;
            }

            enumValue = (long)System.Convert.ChangeType(inputValue, typeof(long));
            return true;
        }
        catch (Exception e)
        {
            logger.Warn("Failed to retrieve a enum value", e);
        }


        return false;
    }
}

/*
 * Converts between OData-style JSON payloads and GraphObject instances, using the EDM schema to
 * decide how each JSON property becomes a CLR value. Incoming JSON is parsed into a JObject, and
 * its type hints ("@odata.type", "nestedType", "objectType") and the expected type pick the schema
 * properties. Known properties go through ConvertProperty, which recurses into nested objects and
 * collections. Keys the schema does not know are copied as dynamic values, and OData control keys
 * are stripped at the end. FromGraphObject reverses the type annotation, and the string-based
 * ConvertValue and SetDynamicProps methods reuse the same conversion path.
 */
namespace Cyverex.ServiceManager.Provider.Serialization
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Xml;
    using log4net;
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Common.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Serialization;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Constants;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using MoreLinq.Extensions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Microsoft.OData.Edm;

    public class JsonGraphConverter : BaseGraphConverter, IJsonGraphConverter
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        /// <summary>
        /// Caches one TypeConverter per EDM type definition, filled lazily by GetPrimitiveValue;
        /// the concurrent dictionary lets one converter instance serve calls on several threads.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmType, TypeConverter> primitiveConverters;
        /// <summary>
        /// DateParseHandling.None keeps date-like JSON strings as JTokenType.String, so the schema,
        /// not Json.NET's guess, decides whether a value becomes a Date, DateTimeOffset or plain
        /// string.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        /// <summary>
        /// These keys are removed by Normalize after every object conversion, so they never appear
        /// in the resulting GraphObject even if the dynamic pass copied them.
        /// </summary>
        private readonly string[] ignoredProps = { "@odata.context", "responseHeaders", "statusCode", "@odata.type" };


        public JsonGraphConverter(ILog logger, ISchema schema)
            : base(logger, schema)
        {
            this.logger = logger;
            this.schema = schema;
            primitiveConverters = new ConcurrentDictionary<IEdmType, TypeConverter>();
        }

        /// <summary>
        /// A non-JObject, non-string input throws NotSupportedException from ParseJson before any
        /// schema lookup happens.
        /// </summary>
        public GraphObject ToGraphObject(object jsonObject, string typeName)
        {
            var entity = ParseJson(jsonObject);
            return ToGraphObject(entity, schema.GetStructuredType(typeName));
        }

        public GraphObject FromGraphObject(GraphObject source)
        {
            // An object with no object type and no nested graphs needs no "@odata.type" rewrite,
            // so it is returned as the same instance rather than a copy.
            if (source.GetObjectType() == null && !source.GetPropertyNames().Any(item => source.IsNestedGraph(item)))
            {
                return source;
            }

            // UpdateObjectType rewrites the object it is given, so it runs on the result of Clone
            // rather than directly on source.
            var result = source.Clone();
            UpdateObjectType(result);
            return result;
        }

        /// <summary>
        /// Looks the property up by name on the named type and converts its string form; names the
        /// schema does not know yield null and a debug log entry.
        /// </summary>
        public object ConvertValue(string propName, string typeName, string jsonValue)
        {
            var props = GetTypeProps(typeName);
            props.TryGetValue(propName, out IEdmProperty property);
            if (property != null)
            {
                return ConvertValue(property, jsonValue);
            }

            logger.Debug($"Dynamic property {propName} is not serialized.");
            return null;
        }

        /// <summary>
        /// Values are kept unchanged when they are null, unknown to the nested or object type, or
        /// already of the schema's CLR type. Otherwise their string form is converted, e.g. an
        /// Int32 property holding "42" becomes 42. When conversion returns null, the original value
        /// is stored instead.
        /// </summary>
        public void SetDynamicProps(GraphObject entity, GraphObject dynamicProps)
        {
            var props = GetSchemaProps(new[] { schema.GetStructuredType(entity.GetNestedType()), schema.GetStructuredType(entity.GetObjectType()) });
            foreach (var kvp in dynamicProps)
            {
                // The lookup uses the name with its history "modified" postfix removed, but the
                // value is stored under the original key.
                var prop = HistoryRecordProps.RemoveModifiedPostfix(kvp.Key);
                if (kvp.Value == null || !props.TryGetValue(prop, out var edmProperty) || edmProperty.Type.Definition.ToClrType() == kvp.Value.GetType())
                {
                    entity.Set(kvp.Key, kvp.Value);
                    continue;
                }

                object value = null;
                if (kvp.Value is string str)
                {
                    value = ConvertValue(edmProperty, str);
                }
                else
                {
                    value = ConvertValue(edmProperty, kvp.Value.ToString());
                }

                entity.Set(kvp.Key, value ?? kvp.Value);
            }
        }

        private void UpdateObjectType(GraphObject target)
        {
            var objectType = target.GetObjectType();
            if (!objectType.IsEmpty())
            {
                target.Set("@odata.type", "#" + objectType, false);
                target.Remove("objectType");
            }

            foreach (var prop in target.GetPropertyNames())
            {
                var propValue = target.Get(prop);

                if (propValue is GraphObject graphObject)
                {
                    UpdateObjectType(graphObject);
                    continue;
                }

                if (propValue is IEnumerable<GraphObject> graphObjectCollection)
                {
                    graphObjectCollection.ForEach(UpdateObjectType);
                    continue;
                }

                // A collection is only walked when every element is a GraphObject; mixed
                // collections are left untouched.
                if (propValue is IEnumerable<object> collection)
                {
                    if (collection.All(a => a is GraphObject))
                    {
                        collection.OfType<GraphObject>().ForEach(UpdateObjectType);
                    }
                }
            }
        }

        /// <summary>
        /// Primitive and enum values are converted from their raw string form, while structured and
        /// collection values must be valid JSON text, which is parsed and sent through
        /// ConvertProperty; invalid JSON yields null.
        /// </summary>
        private object ConvertValue(IEdmProperty edmProperty, string jsonValue)
        {
            if (edmProperty != null)
            {
                if (edmProperty.Type.IsPrimitive())
                {
                    return GetPrimitiveValue(jsonValue, edmProperty);
                }

                if (edmProperty.Type.IsEnum())
                {
                    return ParseEnumValue(jsonValue, GetEnumClrType(edmProperty));
                }

                JToken token;
                try
                {
                    token = JToken.Parse(jsonValue);
                }
                catch (JsonReaderException ex)
                {
                    logger.Debug($"Cannot parse value of property {edmProperty.Name} : {ex.Message}");
                    return null;
                }

                return ConvertProperty(token, edmProperty);
            }

            return null;
        }

        /// <summary>
        /// Builds a GraphObject for one JSON object, merging the schema properties of all type
        /// hints so that properties of derived types are recognized.
        /// </summary>
        private GraphObject ToGraphObject(JObject entity, IEdmStructuredType expectedType)
        {
            var result = new GraphObject();

            var type = GetType(entity, "@odata.type");
            var nestedType = GetType(entity, "nestedType");
            var objType = GetType(entity, "objectType");
            // "objectType" comes from "@odata.type" first. The expected type is used only when it
            // is an entity type and the payload gives no nested or object type hint, so
            // complex-typed values get no objectType from the expected type.
            if (type != null)
            {
                result.Set("objectType", type.FullTypeName(), false);
            }
            else if (expectedType is IEdmEntityType && nestedType == null && objType == null)
            {
                result.Set("objectType", expectedType.FullTypeName(), false);
            }

            var edmProps = GetSchemaProps(new[] { type, nestedType, objType, expectedType });
            SetObjectProps(entity, edmProps, result);
            // Runs last because ReadDynamicProps may have copied control keys such as
            // "@odata.context" that the schema does not define.
            return Normalize(result);
        }

        private GraphObject Normalize(GraphObject graphObject)
        {
            if (graphObject != null)
            {
                foreach (var item in ignoredProps)
                {
                    graphObject.Remove(item);
                }
            }

            return graphObject;
        }

        /// <summary>
        /// Each JSON key is matched exactly, then with the history "modified" postfix stripped,
        /// then with the delta postfix stripped. Only an exact match renames the key to the
        /// schema's property name; postfixed keys keep their original name. Keys that match nothing
        /// are left for ReadDynamicProps.
        /// </summary>
        private void SetObjectProps(JObject jentity, Dictionary<string, IEdmProperty> edmProps, GraphObject target)
        {
            foreach (var item in jentity)
            {
                var propName = item.Key;
                edmProps.TryGetValue(propName, out IEdmProperty property);
                if (property != null)
                {
                    propName = property.Name;
                }

                if (property == null)
                {
                    edmProps.TryGetValue(HistoryRecordProps.RemoveModifiedPostfix(propName), out property);
                }

                if (property == null)
                {
                    edmProps.TryGetValue(PropName.RemoveDeltaPostfix(propName), out property);
                }

                if (property == null)
                {
                    continue;
                }

                var value = ConvertProperty(item.Value, property);
                if (IsValidValue(value))
                {
                    target.Set(propName, value);
                }
            }

            ReadDynamicProps(jentity, edmProps, target);
        }

        /// <summary>
        /// Returns null and logs a warning for any shape it cannot handle, and also when a
        /// conversion throws, so one bad property never aborts the whole object.
        /// </summary>
        private object ConvertProperty(JToken value, IEdmProperty edmProperty)
        {
            try
            {
                // empty value
                if (IsTokenEmpty(value))
                {
                    return null;
                }

                if (edmProperty.Type.Definition is IEdmStructuredType)
                {
                    if (value is JObject)
                    {
                        return ToGraphObject(value as JObject, edmProperty.Type.Definition as IEdmStructuredType);
                    }

                    if (value is JArray)
                    {
                        // Non-object elements of the array are dropped, so [{...}, 5] yields a
                        // one-element GraphObject array.
                        return (value as JArray).OfType<JObject>().Select(item => ToGraphObject(item, edmProperty.Type.Definition as IEdmStructuredType)).ToArray();
                    }

                    logger.Warn($"Unexpected property type. Name: {edmProperty.Name} Type: {value.Type}");
                    return null;
                }

                if (edmProperty.Type.IsEnum())
                {
                    var itemClrType = GetEnumClrType(edmProperty);
                    return itemClrType != null ? value.ToObject(itemClrType) : value.ToString();
                }

                if (edmProperty.Type.IsCollection())
                {
                    if (value is JArray)
                    {
                        return ConvertCollection(edmProperty, value as JArray);
                    }

                    // A collection sent as a string is treated as base64-encoded bytes. Decoded
                    // length never exceeds the string length, so that buffer size is enough, and
                    // the slice keeps only the bytes actually written.
                    if (value.Type == JTokenType.String)
                    {
                        string base64String = value.ToString();
                        Span<byte> summaryBytes = new Span<byte>(new byte[base64String.Length]);
                        if (Convert.TryFromBase64String(base64String, summaryBytes, out int bytesParsed))
                        {
                            var binaryValueBytes = summaryBytes.Slice(0, bytesParsed);
                            return binaryValueBytes.ToArray();
                        }

                        return null;
                    }
                }
                else
                {
                    if (edmProperty.Type.IsPrimitive())
                    {
                        if (edmProperty.Type.IsDuration())
                        {
                            // Accepts both .NET "01:30:00" and ISO 8601 "PT1H30M" forms, both
                            // giving 1:30:00; input valid in neither makes XmlConvert throw, which
                            // the catch turns into a warning and null.
                            return TimeSpan.TryParse(value.ToString(), out var result) ? result : XmlConvert.ToTimeSpan(value.ToString());
                        }

                        if (edmProperty.Type.IsDate())
                        {
                            // An unparsable date gives null directly, without reaching the
                            // "ignored" warning.
                            return Microsoft.OData.Edm.Date.TryParse(value.ToString(), out var dateValue) ? dateValue : null;
                        }

                        if (edmProperty.Type.IsTimeOfDay())
                        {
                            return value.ToString().TryParse();
                        }

                        var clrPropertyType = edmProperty.Type.Definition.ToClrType();
                        return value.ToObject(clrPropertyType);
                    }

                    // Untyped properties keep the raw JValue content; arrays and objects fall
                    // through to the warning and null.
                    if (edmProperty.Type.IsUntyped())
                    {
                        if (value is JValue jv)
                        {
                            return jv.Value;
                        }

                        logger.Warn($"Unable to convert untyped property {edmProperty.Name}. Value: {value}");
                    }
                }
            }
            catch (Exception ex)
            {
                // After a caught exception the method also logs the "ignored" warning below, so a
                // failure produces two entries.
                logger.Warn($"Failed to convert property {edmProperty.Name}. Value: {value}", ex);
            }

            logger.Warn($"Property {edmProperty.Name} is ignored");
            return null;
        }

        /// <summary>
        /// String-kind properties return the text unchanged; binary properties are base64-decoded;
        /// all other kinds use a cached TypeDescriptor converter. Any conversion exception is
        /// logged at debug level and gives null.
        /// </summary>
        private object GetPrimitiveValue(string jsonValue, IEdmProperty property)
        {
            if (jsonValue == null || property == null)
            {
                return null;
            }

            var typeKind = property.Type.AsPrimitive().PrimitiveKind();
            if (typeKind == EdmPrimitiveTypeKind.String)
            {
                return jsonValue;
            }

            try
            {
                if (typeKind == EdmPrimitiveTypeKind.Binary)
                {
                    // The buffer is sized to the input length, which always holds the decoded
                    // bytes; if decoding fails the code falls through to the converter path.
                    Span<byte> binaryValueBytes = new Span<byte>(new byte[jsonValue.Length]);
                    if (Convert.TryFromBase64String(jsonValue, binaryValueBytes, out var bytesParsed))
                    {
                        var resultSpan = binaryValueBytes.Slice(0, bytesParsed);
                        return resultSpan.ToArray();
                    }
                }

                // GetOrAdd may run the factory more than once under contention, but only one
                // converter is stored per type definition.
                var converter = primitiveConverters.GetOrAdd(property.Type.Definition, type => TypeDescriptor.GetConverter(type.ToClrType()));
                return converter?.ConvertFromString(jsonValue);
            }
            catch (Exception ex)
            {
                logger.Debug($"Cannot convert property {property?.Name} ({property?.Type?.FullName()}) : {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Only keys absent from the schema properties and not already set on the result are read.
        /// The second check skips keys such as postfixed history names that SetObjectProps already
        /// stored. Empty tokens and empty arrays are skipped, names are camelized, and any
        /// exception skips just that property.
        /// </summary>
        private void ReadDynamicProps(JObject jobject, Dictionary<string, IEdmProperty> typeProps, GraphObject result)
        {
            foreach (var jProperty in jobject.Properties().Where(e => !typeProps.ContainsKey(e.Name) && !result.IsValueSet(e.Name)))
            {
                if (!jobject.TryGetValue(jProperty.Name, out var token) || IsTokenEmpty(token))
                {
                    continue;
                }

                try
                {
                    if (token is JArray jarray)
                    {
                        if (!jarray.HasValues)
                        {
                            continue;
                        }

                        object value = null;
                        // The array kind is chosen from the first element; an integer array
                        // becomes long or double when a later element needs it. Other later
                        // elements must convert to the same type, otherwise ToObject throws and
                        // the whole property is skipped by the catch.
                        switch (jarray.First.Type)
                        {
                            case JTokenType.Integer:
                                value = GraphObjectConverter.ToIntegerArray(jarray);
                                break;
                            case JTokenType.Float:
                                value = jarray.ToObject<double[]>();
                                break;
                            case JTokenType.String:
                                value = jarray.ToObject<string[]>();
                                break;
                            case JTokenType.Boolean:
                                value = jarray.ToObject<bool[]>();
                                break;
                            case JTokenType.Date:
                                value = jarray.ToObject<DateTimeOffset[]>();
                                break;
                            case JTokenType.Bytes:
                                value = jarray.ToObject<byte[]>();
                                break;
                            case JTokenType.Guid:
                                value = jarray.ToObject<Guid[]>();
                                break;
                            case JTokenType.Uri:
                                value = jarray.ToObject<string[]>();
                                break;
                            case JTokenType.TimeSpan:
                                value = jarray.ToObject<TimeSpan[]>();
                                break;
                            case JTokenType.Object:
                                // A non-object element becomes null via the "as" cast and makes
                                // ToGraphObject throw, so the catch below skips the whole
                                // property.
                                value = (jarray).Select(item => ToGraphObject(item as JObject, null)).ToArray();
                                break;
                            default:
                                logger.Warn($"Dynamic json value {jProperty.Name} is ignored {jarray.First.Type}");
                                break;
                        }

                        if (value != null)
                        {
                            result.Set(jProperty.Name.Camelize(), value, false);
                        }

                        continue;
                    }

                    object jsonObjValue = null;
                    if (token is JObject)
                    {
                        // Nested dynamic objects are converted without an expected type, so only
                        // their own type hints select schema properties.
                        jsonObjValue = ToGraphObject(token as JObject, null);
                    }
                    else if (token is JValue jValue)
                    {
                        jsonObjValue = jValue.Value;
                    }
                    else
                    {
                        // Reached for tokens other than arrays, objects and values, which are
                        // stored as their JSON text.
                        jsonObjValue = token.ToString();
                    }

                    if (IsValidValue(jsonObjValue))
                    {
                        result.Set(jProperty.Name.Camelize(), jsonObjValue);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to convert value " + jProperty.Name, ex);
                }
            }
        }

        /// <summary>
        /// Converts a JSON array according to the collection's element type. Structured elements
        /// must be all objects, becoming GraphObjects, or all literals, becoming raw values; a mix
        /// returns null. Other elements are converted one by one into a typed array.
        /// </summary>
        private object ConvertCollection(IEdmProperty property, JArray array)
        {
            var itemType = property.Type.AsCollection().ElementType().Definition;
            if (itemType is IEdmStructuredType itemStructuredType)
            {
                var arrayObjects = array.OfType<JObject>();
                if (arrayObjects.Count() == array.Count)
                {
                    return arrayObjects.Select(item => ToGraphObject(item, itemType as IEdmStructuredType)).ToArray();
                }

                var literalValues = array.OfType<JValue>();
                if (literalValues.Count() == array.Count)
                {
                    return literalValues.Select(item => item.Value).ToArray();
                }

                logger.Warn($"Unable to convert json collection {property.Name}");
                return null;
            }

            if (itemType is IEdmEnumType)
            {
                // Without a known enum CLR type, the elements are read as strings.
                var itemClrType = GetEnumClrType(property) ?? typeof(string);
                return array.ToObject(itemClrType.MakeArrayType());
            }

            var itemClrPropertyType = itemType.ToClrType();
            var newArray = Array.CreateInstance(itemClrPropertyType, array.Count);
            for (int i = 0; i < newArray.Length; i++)
            {
                // An element that cannot convert to the element type throws out to
                // ConvertProperty's catch, so the whole collection becomes null.
                newArray.SetValue(array[i].ToObject(itemClrPropertyType), i);
            }

            return newArray;
        }

        /// <summary>
        /// Enum.TryParse accepts member names and numeric strings; any other text, or a missing CLR
        /// enum type, returns the original string.
        /// </summary>
        private static object ParseEnumValue(string jsonValue, Type clrEnumType)
        {
            if (clrEnumType != null && Enum.TryParse(clrEnumType, jsonValue, out var enumValue))
            {
                return enumValue;
            }

            return jsonValue;
        }

        /// <summary>
        /// Only null, JSON null and an empty object {} count as empty; empty arrays and empty
        /// strings are still converted.
        /// </summary>
        private static bool IsTokenEmpty(JToken token)
        {
            return token == null || ((token.Type == JTokenType.Object && !token.HasValues) || token.Type == JTokenType.Null);
        }

        /// <summary>
        /// Null types are dropped, and so is any type that another listed type inherits from. For
        /// example, {Base, Derived, null} leaves only Derived. One remaining type uses its own
        /// property map directly; several are merged with TryAdd, so on a duplicate name the
        /// earlier type in the argument order wins.
        /// </summary>
        private Dictionary<string, IEdmProperty> GetSchemaProps(params IEdmStructuredType[] types)
        {
            var validTypes = types.Where(t => t != null);

            // find most derrived types
            validTypes = validTypes.Where(t => !validTypes.Any(c => c.InheritsFrom(t))).Distinct().ToArray();

            if (validTypes.Count() == 1)
            {
                // no need of merged types!
                return GetTypeProps(validTypes.First());
            }

            if (!validTypes.Any())
            {
                return EmptyProps;
            }

            var combinedProps = new Dictionary<string, IEdmProperty>();
            validTypes.Select(type => GetTypeProps(type)).SelectMany(a => a).ForEach(a => combinedProps.TryAdd(a.Key, a.Value));
            return combinedProps;
        }

        /// <summary>
        /// A JObject is returned as the same instance, so later reads see the caller's object;
        /// strings are parsed with the date-preserving settings.
        /// </summary>
        private JObject ParseJson(object entity)
        {
            if (entity is JObject json)
            {
                return json;
            }

            if (entity is string strEntity)
            {
                return JsonConvert.DeserializeObject<JObject>(strEntity, jsonSettings);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads a string-valued type hint and strips leading '#' characters, as in
        /// "#Namespace.Type"; a missing or non-string hint gives null.
        /// </summary>
        private IEdmStructuredType GetType(JObject entity, string typePropName)
        {
            if (entity.TryGetValue(typePropName, out JToken typeValue) && typeValue.Type == JTokenType.String)
            {
                var strType = typeValue.ToString();
                if (strType.FirstOrDefault() == '#')
                {
                    strType = strType.TrimStart('#');
                }

                return schema.GetStructuredType(strType);
            }

            return null;
        }

        private bool IsValidValue(object value)
        {
            return true;
        }
    }
}

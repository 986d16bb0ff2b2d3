using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.Client;
using Cyverex.Graph.Client.Converters;
using Cyverex.Graph.Client.OData;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.PowerShell.Misc;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.Requests;
using Newtonsoft.Json.Linq;

namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
    /// <summary>
    /// Creates a PowerShell object structure from graph response to comfortable PowerShell pipeline processing.
    /// </summary>
    internal sealed partial class ResourceObjectBuilder : IResultBuilder
    {
        /// <summary>
        /// Rules containing what type we can use for property building.
        /// </summary>
        private readonly IPropertyBuildPolicy _propertyBuildPolicy;

        /// <summary>
        /// Converter of JSON native types into CLR types.
        /// </summary>
        private readonly IPropertyConverter _propertyConverter;

        #region Constructors

        /// <summary>
        /// Initialized new instance of <see cref="ResourceObjectBuilder"/> class.
        /// </summary>
        /// <param name="propertyBuildPolicy">Rules containing what type we can use for property building.</param>
        /// <param name="propertyConverter">Converter of JSON native types into CLR types.</param>
        internal ResourceObjectBuilder(IPropertyBuildPolicy propertyBuildPolicy, IPropertyConverter propertyConverter)
        {
            ExceptionHelper.CheckArgumentNotNull(propertyBuildPolicy, "propertyBuildPolicy");
            ExceptionHelper.CheckArgumentNotNull(propertyConverter, "propertyConverter");

            this._propertyBuildPolicy = propertyBuildPolicy;
            this._propertyConverter = propertyConverter;
        }
        #endregion Constructors

        #region IResultBuilder Members
        /// <summary>
        /// Builds a CLR result.
        /// </summary>
        /// <param name="context">Result builder context.</param>
        /// <param name="oDataUrl">Request context.</param>
        /// <param name="graphContent">Response returned by the Graph.</param>
        /// <returns>Later to be converted into the PowerShell output objects.</returns>
        public GetResourceResult BuildClrResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphPrimitiveContent graphContent)
        {
            // A null content or a null primitive value yields a result with no entity array,
            // unlike the other builders, which return an empty array.
            return new GetResourceResult(graphContent?.Value == null ? null : new object[] { graphContent.Value });
        }

        /// <summary>
        /// Builds a resource result.
        /// </summary>
        /// <param name="context">Result builder context.</param>
        /// <param name="oDataUrl">Request context.</param>
        /// <param name="graphContent">Response returned by the Graph.</param>
        /// <returns>Later to be converted into the PowerShell output objects.</returns>
        public GetResourceResult BuildResourceResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphResourceContent graphContent)
        {
            ExceptionHelper.CheckArgumentNotNull(context, "context");
            ExceptionHelper.CheckArgumentNotNull(oDataUrl, "oDataUrl");

            // A missing response body is reported as an empty result rather than as an error, so
            // callers can always enumerate the entities.
            if (graphContent == null)
                return new GetResourceResult(new object[0]);

            // An OData result type takes precedence: dictionaries become typed resources, while
            // any other value is passed through unchanged.
            if (oDataUrl.ODataResultType != null)
            {
                PropertyValueCollection resources = new PropertyValueCollection();
                
                // With no Value, the whole response is a single entity carried in AdditionalData,
                // so exactly one object is built from it.
                if (graphContent.Value == null)
                {
                    resources.Add(this.BuildObject(
                        context,
                        oDataUrl.ODataResultType,
                        ResourceObjectBuilder.ToDictionary(((GraphContent)graphContent).AdditionalData)));
                }
                else
                {
                    foreach (var res in graphContent.Value.Select(ResourceObjectBuilder.ToObject))
                    {
                        if (res is Dictionary<string, object>)
                        {
                            resources.Add(this.BuildObject(context, oDataUrl.ODataResultType, res as Dictionary<string, object>));
                        }
                        else
                        {
                            resources.Add(res);
                        }
                    }
                }
                
                // The next link is carried along so the caller can request the following page.
                return new GetResourceResult(resources.AsObjectArray, graphContent.ODataNextLink);
            }
            else if (oDataUrl.ResultType != null && graphContent.Value != null)
            {
                PropertyValueCollection values = new PropertyValueCollection();

                foreach (var res in graphContent.Value.Select(ResourceObjectBuilder.ToObject))
                {
                    values.Add(res);
                }

                return new GetResourceResult(values.AsObjectArray, graphContent.ODataNextLink);
            }

            return new GetResourceResult(new object[0]);
        }

        /// <summary>
        /// Builds a method result.
        /// </summary>
        /// <param name="context">Result builder context.</param>
        /// <param name="oDataUrl">Request context.</param>
        /// <param name="content">Response returned by the Graph.</param>
        /// <returns>Later to be converted into the PowerShell output objects.</returns>
        public GetResourceResult BuildMethodResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphResourceContent content)
        {
            ExceptionHelper.CheckArgumentNotNull(context, "context");
            ExceptionHelper.CheckArgumentNotNull(oDataUrl, "oDataUrl");

            if (content == null)
                return new GetResourceResult(new object[0]);

            ODataTypeDescriptor targetType = oDataUrl.ODataInstanceType;
            // The operation is looked up on the instance type, so ODataInstanceType must be set
            // for a method request or this dereference fails.
            ODataOperationDescriptor operationType = context.Schema.ODataSchema.FindOperationByType(targetType.FullName, oDataUrl.Operation);

            if (operationType == null)
            {
                // An operation unknown to the schema cannot be mapped to a return type, so it is
                // rejected rather than guessed at.
                throw new NotSupportedException();
            }

            PropertyValueCollection resources = new PropertyValueCollection();

            // A CLR return type is converted directly, and a null value then leaves the result
            // empty instead of producing a null entry.
            if (operationType.ReturnType is ODataClrTypeRef)
            {
                if (content.Value != null)
                {
                    this.BuildClrProperty(operationType.ReturnType as ODataClrTypeRef, resources, content.Value);
                }
            }
            else if (content.Value == null)
            {
                resources.Add(this.BuildObject(
                    context,
                    targetType,
                    ResourceObjectBuilder.ToDictionary(((GraphContent)content).AdditionalData)));
            }
            else
            {
                foreach (var res in content.Value.Select(ResourceObjectBuilder.ToObject))
                {
                    if (res is Dictionary<string, object>)
                    {
                        resources.Add(this.BuildObject(context, targetType, res as Dictionary<string, object>));
                    }
                    else
                    {
                        resources.Add(res);
                    }
                }
            }

            // Method results are never paged, so no next link is passed on.
            return new GetResourceResult(resources.AsObjectArray, null);
        }
        /// <summary>
        /// This builder reads responses only; request bodies are built by the JSON builders.
        /// </summary>
        public Dictionary<string, object?> BuildDataToSend(ObjectBuilderContext context, ODataUrl oDataUrl, IDictionary<string, object?> objectAttributes)
        {
            throw new NotSupportedException();
        }

        #endregion IResultBuilder Members

        /// <summary>
        /// Builds an PowerShell graph Object.
        /// </summary>
        /// <param name="builderContext">Context argument.</param>
        /// <param name="type">Object type.</param>
        /// <param name="sourceObject">Source graph object.</param>
        /// <returns>Target PowerShell Object.</returns>
        Resource BuildObject(ObjectBuilderContext builderContext, ODataTypeDescriptor type, Dictionary<string, object> sourceObject)
        {
            // An OData type named in the payload wins over the declared type, so derived types get
            // their own properties; the declared type is only a fallback.
            var odataType = ODataSchemaUtils.GetODataType(sourceObject, builderContext.Schema.ODataSchema) ?? type;
            IDictionary<string, ODataPropertyDescriptor> odataProperties = builderContext.Schema.ODataSchema.GetPropertiesByTypeCache(odataType.FullName);

            // The resource gets the caller's context and endpoint, which it carries from here on.
            Resource resource = ODataSchemaUtils.GetResourceInstance(odataType, builderContext?.Schema);
            resource.CGraphContext = builderContext.CGraphContext;
            resource.Endpoint = builderContext.GraphEndpoint;

            foreach (var v in sourceObject)
            {
                object sourceObjectValue = v.Value;

                // Under a policy that disallows nulls, a null value creates no property at all,
                // instead of an empty one.
                if (sourceObjectValue == null && !this._propertyBuildPolicy.AllowNullValues)
                    continue;

                // Reading by key is assumed to create or return the property's value collection;
                // the null check below relies on that.
                PropertyValueCollection targetProperties = resource.CGraphProperties[v.Key];

                ODataPropertyDescriptor odataProperty;
                odataProperties.TryGetValue(v.Key, out odataProperty);

                // Properties absent from the schema are kept as raw values so no response data is
                // lost; a null raw value still leaves only an empty property.
                if (odataProperty == null)
                {
                    Log.ExtendedDebug("Property descriptor is not found for property: {0} ObjectType: {1}", v.Key, odataType.FullName);

                    // OData schema is not complete, so we will take the value as is.
                    if (sourceObjectValue != null)
                    {
                        targetProperties.SetValue(sourceObjectValue);
                    }
                    continue;
                }

                if (odataProperty.TargetType is ODataClrTypeRef)
                {
                    this.BuildClrProperty(odataProperty.TargetType as ODataClrTypeRef, targetProperties, sourceObjectValue);
    }
    else
    {
                    // Every non-CLR target type is treated as an entity reference; any other
                    // descriptor type would throw an invalid cast here.
                    ODataEntityRef typeRef = (ODataEntityRef)odataProperty.TargetType;

                    if (typeRef.ODataType is ODataEnumDescriptor)
                    {
                        ODataEnumDescriptor enumType = typeRef.ODataType as ODataEnumDescriptor;

                        // Flag enums arrive as one comma-separated string and are split into
                        // separate values; plain enums keep one string per value.
                        if (enumType.IsFlags)
                            this.BuildFlagsProperty(enumType, targetProperties, sourceObjectValue);
                        else
                            this.BuildEnumProperty(enumType, targetProperties, sourceObjectValue);
                    }
                    else
                    {
                        this.BuildODataProperty(builderContext, odataProperty.TargetType as ODataEntityRef, targetProperties, sourceObjectValue);
                    }
                }
            }

            return resource;
        }

        /// <summary>
        /// Builds a CLR property.
        /// </summary>
        /// <param name="typeRef">Object property type.</param>
        /// <param name="targetProperties">Output <see cref="PropertyValueCollection"/> to which the new class based value has to be added.</param>
        /// <param name="value">Source value.</param>
        private void BuildClrProperty(ODataClrTypeRef typeRef, PropertyValueCollection targetProperties, object value)
        {
            // The target type is set even for a null value, so an empty property still reports its
            // expected CLR type.
            targetProperties.TargetObjectType = typeRef.ClrType;

            if (value != null)
            {
                // A scalar is converted into a one-element collection, so AddRange takes it whole.
                IEnumerable convertedValue = typeRef.IsCollection ?
                    this._propertyConverter.ConvertCollection(typeRef, value) :
                    this._propertyConverter.Convert(typeRef, value, true) as IEnumerable;

                targetProperties.AddRange(convertedValue);
            }
        }

        /// <summary>
        /// Builds an enum property.
        /// </summary>
        /// <param name="enumType">Enum type.</param>
        /// <param name="targetProperties">Output <see cref="PropertyValueCollection"/> to which the new enum business Object has to be stored.</param>
        /// <param name="value">Source value.</param>
        private void BuildEnumProperty(ODataEnumDescriptor enumType, PropertyValueCollection targetProperties, object value)
        {
            targetProperties.TargetObjectType = typeof(string);

            // Strings are enumerable over their characters, so they are excluded here and treated
            // as a single enum value.
            if (value is IEnumerable && !(value is string))
            {
                foreach (var enumStr in value as IEnumerable)
                {
                    targetProperties.Add(enumStr != null ? enumStr.ToString() : null);
                }
            }
            else
            {
                targetProperties.Add(value != null ? value.ToString() : null);
            }
        }

        /// <summary>
        /// Builds a multi-value enum property used for Flag enums used as result parameters
        /// </summary>
        /// <param name="enumType">Enum type.</param>
        /// <param name="targetProperties">Output <see cref="PropertyValueCollection"/> to which the new Enum value has to be added</param>
        /// <param name="value">Source value.</param>
        private void BuildFlagsProperty(ODataEnumDescriptor enumType, PropertyValueCollection targetProperties, object value)
        {
            targetProperties.TargetObjectType = typeof(string);
            var strInstance = value != null ? value.ToString() : null;

            if (strInstance != null)
            {
                // For example, "Read, Write" becomes the two values "Read" and "Write"; empty
                // segments from doubled commas are dropped.
                var flagValues = strInstance.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var flag in flagValues)
                {
                    targetProperties.Add(flag.Trim());
                }
            }
        }

        /// <summary>
        /// Builds a cGraph property.
        /// </summary>
        /// <param name="builderContext">Context argument.</param>
        /// <param name="typeRef">Object property type.</param>
        /// <param name="targetProperties">Output target PoSh object which has to be filled.</param>
        /// <param name="value">Source value.</param>
        private void BuildODataProperty(ObjectBuilderContext builderContext, ODataEntityRef typeRef, PropertyValueCollection targetProperties, object value)
        {
            if (typeRef.IsCollection)
            {
                IEnumerable<object> coll = value as IEnumerable<object>;

                // A null collection value, which a policy allowing nulls passes on, leaves the
                // property empty.
                if (value != null && !(value is IEnumerable<object>))
                    throw new InvalidCastException(string.Format(Strings.ActualTypeIsNotEqualToExpectedError, value.GetType(), "IEnumerable<object>"));

                foreach (var subValue in coll ?? Enumerable.Empty<object>())
                {
                    // Null elements are kept as null entries so positions in the collection are
                    // preserved.
                    if (subValue == null)
                    {
                        targetProperties.Add(null);
                    }
                    else
                    {
                        var subObject = subValue as Dictionary<string, object>;

                        if (subObject == null)
                        {
                            throw new InvalidCastException(string.Format(Strings.ActualTypeIsNotEqualToExpectedError, subValue.GetType(), "Dictionary<string, object>"));
                        }

                        // Nested objects are built recursively, so the depth of the payload sets
                        // the recursion depth.
                        var res = this.BuildObject(builderContext, typeRef.ODataType, subObject);

                        targetProperties.Add(res);
                    }
                }
            }
            else
            {
                if (value == null)
                {
                    targetProperties.Add(null);
                }
                else
                {
                    Dictionary<string, object> subObject = value as Dictionary<string, object>;
                    
                    if (subObject == null)
                    {
                        throw new InvalidCastException(string.Format(Strings.ActualTypeIsNotEqualToExpectedError, value.GetType(), "Dictionary<string, object>"));
                    }

                    var res = this.BuildObject(builderContext, typeRef.ODataType, subObject);

                    targetProperties.Add(res);
                }
            }
        }

        #region Static methods
        private static Dictionary<string, object> ToDictionary(Dictionary<string, object> obj)
        {
            // Keys become case-insensitive so that property lookups ignore casing; JSON tokens are
            // unwrapped into plain objects first. Two keys that differ only in case make
            // ToDictionary throw.
            return obj.ToDictionary(kvp => kvp.Key, kvp => kvp.Value is JObject || kvp.Value is JToken ? ResourceObjectBuilder.ToObject(kvp.Value) : kvp.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// JSON objects become case-insensitive dictionaries, arrays lists and values their CLR value.
        /// </summary>
        private static object ToObject(object value)
        {
            switch (value)
            {
                case JObject jObject:
                    return ToDictionary(jObject.Properties().ToDictionary(p => p.Name, p => (object)p.Value));
                case JArray jArray:
                    return jArray.Select(ToObject).ToList();
                case JValue jValue:
                    return jValue.Value;
                default:
                    return value;
            }
        }
        #endregion Static methods
    }
}

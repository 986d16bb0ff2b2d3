/*
 * Builds the request-body dictionary for a resource payload from user attributes, guided by the
 * URL's result type. If the URL has no result type, every value is converted without a schema.
 * Otherwise ConvertDictionary looks up each key as a property of that type. CLR and enum values
 * are converted directly, and complex values recurse, switching to a derived type when a nested
 * object names one in "@odata.type". AsDictionary lets nested objects arrive as generic
 * dictionaries, PSObjects or Hashtables. The result-building members throw NotSupportedException.
 */
namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
    using Cyverex.Graph.PowerShell.Requests;
    using Cyverex.Graph.Client.Converters;
    using Cyverex.Graph.Client.OData;
    using Cyverex.Graph.Client.OData.Schema;
    using Cyverex.Graph.Client.Requests;
    using Cyverex.Graph.Common;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    internal sealed class JsonResourceObjectBuilder : IResultBuilder
    {
        private readonly IPropertyBuildPolicy _propertyBuildPolicy;
        private readonly IPropertyConverter _propertyConverter;

        internal JsonResourceObjectBuilder(IPropertyBuildPolicy propertyBuildPolicy, IPropertyConverter propertyConverter)
        {
            ExceptionHelper.CheckArgumentNotNull(propertyBuildPolicy, "propertyBuildPolicy");
            ExceptionHelper.CheckArgumentNotNull(propertyConverter, "propertyConverter");

            _propertyBuildPolicy = propertyBuildPolicy;
            _propertyConverter = propertyConverter;
        }

        // ReSharper disable UnusedMember.Global
        // ReSharper disable UnusedParameter.Global

        public GetResourceResult BuildClrResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphPrimitiveContent graphContent)
        {
            throw new NotSupportedException();
        }

        public GetResourceResult BuildResourceResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphResourceContent graphContent)
        {
            throw new NotSupportedException();
        }

        public GetResourceResult BuildMethodResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphResourceContent graphContent)
        {
            throw new NotSupportedException();
        }

        // ReSharper restore UnusedMember.Global
        // ReSharper restore UnusedParameter.Global

        public Dictionary<string, object> BuildDataToSend(
            ObjectBuilderContext context,
            ODataUrl oDataUrl,
            IDictionary<string, object> objectAttributes)
        {
            ExceptionHelper.CheckArgumentNotNull(context, "context");
            ExceptionHelper.CheckArgumentNotNull(oDataUrl, "oDataUrl");
            ExceptionHelper.CheckArgumentNotNull(objectAttributes, "objectAttributes");

            var data = new Dictionary<string, object>();

            // Without a result type there is no schema to consult, so the attributes are only
            // converted value by value.
            if (oDataUrl.ODataResultType == null)
            {
                ConvertRawDictionary(context, data, objectAttributes);
                return data;
            }

            ConvertDictionary(context, oDataUrl.ODataResultType, data, objectAttributes);
            return data;
        }

        private void ConvertRawDictionary(
            ObjectBuilderContext context,
            IDictionary<string, object> target,
            IDictionary<string, object> source)
        {
            foreach (var src in source)
            {
                // Keys keep the caller's spelling because no property lookup takes place.
                target[src.Key] = _propertyConverter.Convert(src.Value);
            }
        }

        private void ConvertDictionary(
            ObjectBuilderContext context,
            ODataTypeDescriptor typeDescriptor,
            IDictionary<string, object> target,
            IDictionary<string, object> source)
        {
            foreach (var src in source)
            {
                // The property is looked up on the type being built. At nested levels this is the
                // effective type chosen by DetectEffectiveType, so properties of derived types are
                // found.
                var dst = context.Schema.ODataSchema.FindPropertyByType(typeDescriptor.FullName, src.Key);

                if (dst == null)
                {
                    target[src.Key] = _propertyConverter.Convert(src.Value);
                }
                else
                {
                    // The value is stored under the schema's property name, not under the caller's
                    // key.
                    var name = dst.Name;

                    if (dst.TargetType is ODataClrTypeRef)
                    {
                        // A null value is stored as null and never reaches the converter.
                        if (src.Value == null)
                        {
                            target[name] = src.Value;
                        }
                        else
                        {
                            var srcIsEnumerable = ConverterUtils.IsEnumerable(src.Value);

                            target[name] = dst.TargetType.IsCollection && srcIsEnumerable
                                ? _propertyConverter.ConvertCollection(dst.TargetType, src.Value)
                                : _propertyConverter.Convert(dst.TargetType, src.Value, dst.TargetType.IsCollection);
                        }
                    }
                    else if (((ODataEntityRef)dst.TargetType).ODataType is ODataEnumDescriptor)
                    {
                        if (src.Value == null)
                        {
                            target[name] = src.Value;
                        }
                        else
                        {
                            var srcIsEnumerable = ConverterUtils.IsEnumerable(src.Value);

                            // Enumerable enum values become a list holding only their string
                            // elements, because OfType drops everything else. A single value is
                            // stored unchanged.
                            target[name] = srcIsEnumerable
                                ? new List<string>((src.Value as IEnumerable).OfType<string>())
                                : src.Value;
                        }
                    }
                    else if (src.Value == null)
                    {
                        target[name] = src.Value;
                    }
                    else if (ConverterUtils.IsEnumerableNotDictionary(src.Value)
                        && ((IEnumerable)src.Value).Cast<object>().Select(item => AsDictionary(item)).ToList() is var items
                        && items.All(properties => properties != null))
                    {
                        var list = new List<Dictionary<string, object>>();

                        foreach (var properties in items)
                        {
                            var element = new Dictionary<string, object>();
                            // Each element picks its own effective type, so a collection can mix
                            // derived types.
                            var effectiveType = DetectEffectiveType(context, ((ODataEntityRef)dst.TargetType).ODataType, properties);
                            ConvertDictionary(context, effectiveType, element, properties);
                            list.Add(element);
                        }

                        target[name] = list.ToArray();
                    }
                    else
                    {
                        // A value that is not object-like, for example a plain array of strings,
                        // gives null here and is stored unchanged below.
                        var properties = AsDictionary(src.Value);

                        if (properties != null)
                        {
                            var element = new Dictionary<string, object>();
                            var effectiveType = DetectEffectiveType(context, ((ODataEntityRef)dst.TargetType).ODataType, properties);
                            ConvertDictionary(context, effectiveType, element, properties);
                            target[name] = element;
                        }
                        else
                        {
                            target[name] = src.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Normalises the object shapes a PowerShell caller may pass. A null result tells the
        /// caller the value is not object-like.
        /// </summary>
        private static IDictionary<string, object> AsDictionary(object o)
        {
            if (o is IDictionary<string, object> d) return d;
            // PSObjects and Hashtables are both flattened into a dictionary through
            // PropertyValuesParameter.
            if (o is System.Management.Automation.PSObject p) return new Parameters.PropertyValuesParameter(p).ToDictionary();
            if (o is Hashtable h) return new Parameters.PropertyValuesParameter(h).ToDictionary();
            return null;
        }

        private static ODataTypeDescriptor DetectEffectiveType(
            ObjectBuilderContext context,
            ODataTypeDescriptor declaredType,
            IDictionary<string, object> properties)
        {
            if (!properties.TryGetValue("@odata.type", out var raw))
                return declaredType;

            var odataType = raw?.ToString();
            if (string.IsNullOrWhiteSpace(odataType))
                return declaredType;

            // Surrounding whitespace and leading '#' characters are removed. For example, "
            // #ns.Derived " becomes "ns.Derived".
            odataType = odataType.Trim().TrimStart('#');

            // A type name the schema does not know falls back to the declared type instead of
            // failing.
            return context.Schema.ODataSchema.FindType(odataType) ?? declaredType;
        }
    }
}

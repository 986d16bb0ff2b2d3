/*
 * Turns user-supplied attribute values into a request-body dictionary for a bound OData action or
 * function call. BuildDataToSend finds the operation from the URL's instance type and operation
 * name, then hands the attributes to ConvertObject. ConvertObject sends Hashtable values to
 * ConvertHashtable and string-keyed dictionaries to ConvertDictionary. Both match each key against
 * the operation's parameters and convert values with the injected property converter: CLR and enum
 * values are converted directly, and complex values recurse through ConvertObject into fresh
 * nested dictionaries. The three result-building members of the interface throw
 * NotSupportedException, so this builder only prepares outgoing data.
 */
namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
    using global::Cyverex.Graph.PowerShell.Requests;
    using Cyverex.Graph.Client.Converters;
    using Cyverex.Graph.Client.OData;
    using Cyverex.Graph.Client.OData.Schema;
    using Cyverex.Graph.Client.Requests;
    using Cyverex.Graph.Common;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Creates objects based on schema for parameters in request body and deserializing with Newtonsoft.Json.
    /// </summary>
    internal sealed class JsonParametersObjectBuilder : IResultBuilder
    {
        private readonly IPropertyBuildPolicy _propertyBuildPolicy;
        /// <summary>
        /// Performs every leaf conversion, whether the value matches a known parameter or is an
        /// unmatched key passed through as-is.
        /// </summary>
        private readonly IPropertyConverter _propertyConverter;

        /// <summary>
        /// Both dependencies are required, and a null fails here rather than at the first
        /// conversion.
        /// </summary>
        internal JsonParametersObjectBuilder(IPropertyBuildPolicy propertyBuildPolicy, IPropertyConverter propertyConverter)
        {
            ExceptionHelper.CheckArgumentNotNull(propertyBuildPolicy, "propertyBuildPolicy");
            ExceptionHelper.CheckArgumentNotNull(propertyConverter, "propertyConverter");

            _propertyBuildPolicy = propertyBuildPolicy;
            _propertyConverter = propertyConverter;
        }

        public Dictionary<string, object> BuildDataToSend(
            ObjectBuilderContext context,
            ODataUrl oDataUrl,
            IDictionary<string, object> objectAttributes)
        {
            ExceptionHelper.CheckArgumentNotNull(context, "context");
            ExceptionHelper.CheckArgumentNotNull(oDataUrl, "oDataUrl");
            ExceptionHelper.CheckArgumentNotNull(objectAttributes, "objectAttributes");

            var data = new Dictionary<string, object>();

            // The lookup uses the full name of the URL's instance type and its operation segment,
            // restricted to bound operations that are actions or functions.
            var operation = context.Schema.ODataSchema.FindOperationByType(
                oDataUrl.ODataInstanceType!.FullName,
                oDataUrl.Operation!,
                ODataOperationFlags.Bound | ODataOperationFlags.Action | ODataOperationFlags.Function)!;

            // If no operation matches, the call stops with InvalidOperationException before any
            // attribute is converted.
            if (operation == null)
                throw new InvalidOperationException();

            // The attributes arrive as a string-keyed dictionary, so the top level goes through
            // ConvertDictionary. Hashtables met at deeper levels go through ConvertHashtable.
            ConvertObject(context, operation, data, objectAttributes);

            return data;
        }

        // ReSharper disable UnusedMember.Global
        // ReSharper disable UnusedParameter.Global

        public GetResourceResult BuildClrResult(ObjectBuilderContext context, ODataUrl oDataUrl, GraphPrimitiveContent graphContent)
        {
            // Reading results is not part of this builder's role. Callers must use it only to
            // build request bodies.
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

        private void ConvertObject(
            ObjectBuilderContext context,
            ODataOperationDescriptor operation,
            IDictionary<string, object> target, object source)
        {
            // PowerShell @{} literals are System.Collections.Hashtable, which is not an
            // IDictionary<string, object>, so it needs its own path.
            if (source is Hashtable table)
            {
                ConvertHashtable(context, operation, target, table);
                return;
            }

            if (source is IDictionary<string, object> dictionary)
            {
                ConvertDictionary(context, operation, target, dictionary);
                return;
            }

            // Any other value reaching here throws, for example a string or number given where a
            // complex parameter is expected. Nested complex values must therefore be hashtables or
            // string-keyed dictionaries.
            throw new InvalidOperationException();
        }

        private void ConvertDictionary(
            ObjectBuilderContext context,
            ODataOperationDescriptor operation,
            IDictionary<string, object> target,
            IDictionary<string, object> source)
        {
            using var e = source.GetEnumerator();

            while (e.MoveNext())
            {
                var src = e.Current;
                // Matching ignores case, and the first parameter that matches wins. For example,
                // the key "displayname" matches the parameter "displayName" and is written under
                // "displayName".
                var dst = operation.Parameters.FirstOrDefault(o => string.Equals(o.Name, src.Key, StringComparison.OrdinalIgnoreCase));

                if (dst == null)
                {
                    // Keys that match no parameter are kept under their original spelling and
                    // converted without type information.
                    target[src.Key] = _propertyConverter.Convert(src.Value);
                }
                else
                {
                    var name = dst.Name;

                    if (dst.Type is ODataClrTypeRef)
                    {
                        var srcIsEnumerable = ConverterUtils.IsEnumerable(src.Value);

                        // The collection conversion is used only when the parameter is a
                        // collection and the value is enumerable. Otherwise Convert receives the
                        // collection flag, for example when a single value is given for a
                        // collection parameter.
                        target[name] = dst.Type.IsCollection && srcIsEnumerable
                            ? _propertyConverter.ConvertCollection(dst.Type, src.Value)
                            : _propertyConverter.Convert(dst.Type, src.Value, dst.Type.IsCollection);
                    }
                    else if (dst.Type.IsEnum)
                    {
                        // Enum parameters are converted with the enum converter, as in the
                        // hashtable path.
                        target[name] = dst.Type.IsCollection
                            ? _propertyConverter.ConvertEnumCollection(dst.Type as ODataEntityRef, src.Value)
                            : _propertyConverter.ConvertEnum(dst.Type as ODataEntityRef, src.Value);
                    }
                    else if (dst.Type.IsCollection)
                    {
                        // Each element of a complex collection becomes its own dictionary, so
                        // every element must be a Hashtable or a string-keyed dictionary.
                        var list = new List<Dictionary<string, object>>();

                        // The value is cast to IEnumerable, so a non-enumerable value given for a
                        // complex collection parameter fails at this cast.
                        foreach (var item in (IEnumerable)src.Value)
                        {
                            var element = new Dictionary<string, object>();
                            // Keys inside nested elements are matched against the same operation's
                            // parameter list, not against a property schema.
                            ConvertObject(context, operation, element, item);
                            list.Add(element);
                        }

                        // The list is stored as an array of dictionaries.
                        target[name] = list.ToArray();
                    }
                    else
                    {
                        var element = new Dictionary<string, object>();
                        // A single complex value becomes one nested dictionary, built by the same
                        // dispatch as the collection elements.
                        ConvertObject(context, operation, element, src.Value);
                        target[name] = element;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors ConvertDictionary step for step, but reads non-generic DictionaryEntry pairs and
        /// turns each key into a string with ToString.
        /// </summary>
        private void ConvertHashtable(
            ObjectBuilderContext context,
            ODataOperationDescriptor operation,
            IDictionary<string, object> target,
            Hashtable source)
        {
            foreach (var item in source)
            {
                // Enumerating a Hashtable yields boxed DictionaryEntry values, so each item is
                // unboxed before its key and value are read.
                var property = (DictionaryEntry)item;
                var key = property.Key.ToString();
                var dst = operation.Parameters.FirstOrDefault(o => string.Equals(o.Name, key, StringComparison.OrdinalIgnoreCase));

                if (dst == null)
                {
                    target[key] = _propertyConverter.Convert(property.Value);
                }
                else
                {
                    var name = dst.Name;

                    if (dst.Type is ODataClrTypeRef)
                    {
                        var srcIsEnumerable = ConverterUtils.IsEnumerable(property.Value);

                        target[name] = dst.Type.IsCollection && srcIsEnumerable
                            ? _propertyConverter.ConvertCollection(dst.Type, property.Value)
                            : _propertyConverter.Convert(dst.Type, property.Value, dst.Type.IsCollection);
                    }
                    else if (dst.Type.IsEnum)
                    {
                        // The declared type is passed as ODataEntityRef for the enum converter.
                        // Collection-typed enum parameters use the collection variant.
                        target[name] = dst.Type.IsCollection
                            ? _propertyConverter.ConvertEnumCollection(dst.Type as ODataEntityRef, property.Value)
                            : _propertyConverter.ConvertEnum(dst.Type as ODataEntityRef, property.Value);
                    }
                    else if (dst.Type.IsCollection)
                    {
                        var list = new List<Dictionary<string, object>>();

                        // As in ConvertDictionary, the value must be enumerable, and each element
                        // is converted recursively against the operation's parameters.
                        foreach (var item2 in (IEnumerable)property.Value)
                        {
                            var element = new Dictionary<string, object>();
                            ConvertObject(context, operation, element, item2);
                            list.Add(element);
                        }

                        target[name] = list.ToArray();
                    }
                    else
                    {
                        var element = new Dictionary<string, object>();
                        ConvertObject(context, operation, element, property.Value);
                        target[name] = element;
                    }
                }
            }
        }
    }
}

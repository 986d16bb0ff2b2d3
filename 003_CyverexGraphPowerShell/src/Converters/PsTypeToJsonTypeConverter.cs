using System;
using System.Collections;
using System.Collections.Generic;

using Cyverex.Graph.Client.Converters;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.PowerShell.Converters
{
    /// <summary>
    /// Passes PowerShell values through to the request body unchanged, but only for the primitive
    /// CLR types registered in SupportedTypes; any other schema type is rejected rather than
    /// coerced.
    /// </summary>
    internal class PsTypeToJsonTypeConverter : IPropertyConverter
    {
        /// <summary>
        /// Filled once in the static constructor and only read afterwards; adding a type here is
        /// what lets ConvertValue accept it.
        /// </summary>
        private static readonly HashSet<Type> SupportedTypes;

        static PsTypeToJsonTypeConverter()
        {
            SupportedTypes = new HashSet<Type>();
            SupportedTypes.Add(typeof(int));
            SupportedTypes.Add(typeof(string));
            SupportedTypes.Add(typeof(byte[]));
            SupportedTypes.Add(typeof(decimal));
            SupportedTypes.Add(typeof(short));
            SupportedTypes.Add(typeof(float));
            SupportedTypes.Add(typeof(bool));
            SupportedTypes.Add(typeof(double));
            SupportedTypes.Add(typeof(Guid));
            SupportedTypes.Add(typeof(byte));
            SupportedTypes.Add(typeof(long));
            SupportedTypes.Add(typeof(sbyte));
            SupportedTypes.Add(typeof(DateTimeOffset));
            SupportedTypes.Add(typeof(TimeSpan));
        }

        public object Convert(object value)
        {
            return value;
        }

        /// <summary>
        /// The typeRef must be an ODataClrTypeRef, otherwise the null check rejects it; with
        /// returnCollection set, a single value is wrapped in a one-element array typed like the
        /// value itself.
        /// </summary>
        public object Convert(ODataTypeRefBase typeRef, object value, bool returnCollection = false)
        {
            ExceptionHelper.CheckArgumentNotNull(typeRef as ODataClrTypeRef, "typeRef");
            ExceptionHelper.CheckArgumentNotNull(value, "value");

            object boolConvertedValue = ConvertValue(((ODataClrTypeRef)typeRef).ClrType, value);

            if (!returnCollection)
            {
                return boolConvertedValue;
            }

            // The array's element type comes from the runtime value, not the schema type, so an
            // int value for a long property yields an int[].
            Array result = ConverterUtils.CreateArrayOfType(boolConvertedValue.GetType(), 1);
            result.SetValue(boolConvertedValue, 0);
            return result;
        }

        /// <summary>
        /// Non-enumerable input throws NotSupportedException; a string counts as enumerable or not
        /// only as ConverterUtils.IsEnumerable decides.
        /// </summary>
        public IEnumerable ConvertCollection(ODataTypeRefBase typeRef, object value)
        {
            ExceptionHelper.CheckArgumentNotNull(typeRef as ODataClrTypeRef, "typeRef");
            ExceptionHelper.CheckArgumentNotNull(value, "value");

            Type valueType = value.GetType();

            if (!ConverterUtils.IsEnumerable(value))
            {
                throw new NotSupportedException();
            }

            ODataClrTypeRef clrTypeRef = (ODataClrTypeRef)typeRef;
            IList resultList = new ArrayList();

            foreach (object collectionItem in (IEnumerable)value)
            {
                resultList.Add(this.ConvertValue(clrTypeRef.ClrType, collectionItem));
            }

            // The element type is taken from the first item, so mixed item types can fail in
            // CopyTo; an empty input falls back to the schema CLR type to give a zero-length
            // array.
            Array result = ConverterUtils.CreateArrayOfType(resultList.Count > 0 && resultList[0] != null ? resultList[0].GetType() : clrTypeRef.ClrType, resultList.Count);
            resultList.CopyTo(result, 0);

            return result;
        }

        public object ConvertEnum(ODataEntityRef typeRef, object value)
        {
            ExceptionHelper.CheckArgumentNotNull(typeRef, "typeRef");

            if (value == null)
            {
                return null;
            }

            // For flags enums a collection such as {A, B} is joined into "A, B", the comma form
            // that flags enums accept; non-flags enums always use ToString.
            if (((typeRef.ODataType as ODataEnumDescriptor)?.IsFlags ?? false)
                && ConverterUtils.IsEnumerable(value))
            {
                return string.Join(", ", value as IEnumerable);
            }

            return value.ToString();
        }

        public IEnumerable ConvertEnumCollection(ODataEntityRef typeRef, object value)
        {
            ExceptionHelper.CheckArgumentNotNull(typeRef, "typeRef");

            if (value == null)
            {
                return null;
            }

            List<string> result = new List<string>();
            // A string is itself IEnumerable of chars, so it is excluded here and treated as one
            // value instead of being split into characters.
            if (value is IEnumerable && !(value is string))
            {
                if (((typeRef.ODataType as ODataEnumDescriptor)?.IsFlags ?? false))
                {
                    foreach (object enumValue in value as IEnumerable)
                    {
                        if (ConverterUtils.IsEnumerable(enumValue))
                        {
                            result.Add(string.Join(", ", enumValue as IEnumerable));
                        }
                        else
                        {
                            result.Add(enumValue.ToString());
                        }
                    }
                }
                else
                {
                    foreach (object enumValue in value as IEnumerable)
                    {
                        result.Add(enumValue.ToString());
                    }
                }
            }
            else
            {
                result.Add(value.ToString());
            }

            return result.ToArray();
        }

        private object ConvertValue(Type schemaValueType, object value)
        {
            // The value itself is not checked, only the schema type; a supported schema type with
            // a value of another type passes through as is.
            if (!SupportedTypes.Contains(schemaValueType))
            {
                throw new NotSupportedException(schemaValueType.ToString());
            }

            return value;
        }
    }
}

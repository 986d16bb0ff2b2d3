/*
 * Turns values read from a Json payload into CLR values whose type comes from an ODataClrTypeRef,
 * and turns Edm enum collections into lists of strings. The typed Convert overload and
 * ConvertCollection check their arguments and then pass each single value to ConvertValue.
 * ConvertValue picks a branch by exact equality with the schema's CLR type and throws
 * NotSupportedException for any type it has no branch for. Array results take their element type
 * from the first converted value when it is not null, so a Date schema produces DateTime arrays.
 * The methods here read or write no fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.OData.Edm;
using Newtonsoft.Json.Linq;
using Cyverex.Graph.Common;
using Cyverex.Graph.Client.OData.Schema;

namespace Cyverex.Graph.Client.Converters
{
    /// <summary>
    /// Converts values from Json payload to CLR types based on <see cref="ServerSchema"/>
    /// </summary>
    public sealed partial class JsonToClrTypesConverter : IPropertyConverter
    {
        /// <summary>
        /// Convert the value.
        /// </summary>
        /// <param name="value">value.</param>
        /// <returns>converted object.</returns>
        public object Convert(object value)
        {
            // A null value is rejected before the enumerable check, so null is never passed
            // through unchanged.
            ExceptionHelper.CheckArgumentNotNull(value, "value");

            // Edm enums are of EdmEnumObjectCollection type. So convert them to string collection.
            // EdmEnumObjectCollection implements IEnumerable implicitly since is implements IEnumerable<EdmEnumObject>
            if (!ConverterUtils.IsEnumerable(value))
            {
                // Anything ConverterUtils does not report as enumerable is returned as is, without
                // conversion.
                return value;
            }

            // convert enum collection to string collection.
            var enums = new List<object>();
            IEnumerable edmEnums = value as IEnumerable;
            // Each element is replaced by its ToString text in source order; an empty input gives
            // an empty list.
            foreach (var enumValue in edmEnums)
            {
                enums.Add(enumValue.ToString());
            }

            return enums;
        }

        /// <summary>
        /// Converts Json collection to enumerable of Clr types
        /// </summary>
        /// <param name="typeRef">Type reference.</param>
        /// <param name="value">Value to be converted.</param>
        /// <returns>Converted object.</returns>
        public IEnumerable ConvertCollection(ODataTypeRefBase typeRef, object value)
        {
            // Casting with as means a type reference of any other subclass arrives here as null
            // and fails the same check as a null argument.
            ExceptionHelper.CheckArgumentNotNull(typeRef as ODataClrTypeRef, nameof(typeRef));
            ExceptionHelper.CheckArgumentNotNull(value, nameof(value));
            if(!ConverterUtils.IsEnumerable(value))
            {
                // A non-null value that is not enumerable is refused rather than wrapped into a
                // one-element array.
                throw new NotSupportedException();
            }

            ODataClrTypeRef clrTypeRef = (ODataClrTypeRef)typeRef;
            IList list = new ArrayList();
            foreach (object item in (IEnumerable)value)
            {
                // Every element goes through ConvertValue with the same schema type and
                // nullability flag; one element that cannot be converted stops the whole call with
                // its exception.
                list.Add(this.ConvertValue(clrTypeRef.ClrType, typeRef.IsNullable, item));
            }

            // The element type comes from the first converted value because it can differ from the
            // schema type: for Date, ConvertValue returns DateTime. Boxing a nullable yields its
            // underlying type, so int items give int[] rather than int?[]. An empty list or a null
            // first value falls back to the schema type. Later elements must fit the chosen type
            // for CopyTo to succeed.
            Array collection = ConverterUtils.CreateArrayOfType(list.Count > 0 && list[0] != null ? list[0].GetType() : clrTypeRef.ClrType, list.Count);
            list.CopyTo(collection, 0);

            return collection;
        }

        /// <summary>
        /// Converts the Json object notation into CLR types
        /// </summary>
        /// <param name="typeRef">Type reference.</param>
        /// <param name="value">Object to convert.</param>
        /// <param name="returnCollection">Converted value.</param>
        /// <returns>Converted value.</returns>
        public object Convert(ODataTypeRefBase typeRef, object value, bool returnCollection = false)
        {
            ExceptionHelper.CheckArgumentNotNull(typeRef as ODataClrTypeRef, nameof(typeRef));

            object retValue = this.ConvertValue(((ODataClrTypeRef)typeRef).ClrType, typeRef.IsNullable, value);
            if (returnCollection)
            {
                // Wraps the single result in a one-element array; an Int64 schema with value 5
                // gives a long[] holding 5, and a null string gives a string[] holding null.
                Array collection = ConverterUtils.CreateArrayOfType(retValue == null ? ((ODataClrTypeRef)typeRef).ClrType : retValue.GetType(), 1);
                collection.SetValue(retValue, 0);
                return collection;
            }
            return retValue;
        }

        /// <summary>
        /// Converts from Json into a CLR type
        /// </summary>
        /// <param name="schemaValueType">Schema type.</param>
        /// <param name="nullable">Is value nullable.</param>
        /// <param name="value">Exact value received as part of Json payload.</param>
        /// <returns>Converted object.</returns>
        private object ConvertValue(Type schemaValueType, bool nullable, object value)
        {
            if (typeof(int) == schemaValueType)
            {
                // An int is unboxed, a long is narrowed by cast, and anything else is parsed from
                // its text with Int32.Parse, which throws on text outside the Int32 range.
                var clrValue = value is int ? (int)value : value is long ? (int)((long)value) : Int32.Parse(value.ToString());
                // The nullable cast does not change the result: a boxed int? holds a plain int, so
                // both sides box to the same object. The same holds for the branches below.
                return (nullable == true) ? (int?)(clrValue) : (int)(clrValue);
            }

            if(typeof(String) == schemaValueType)
            {
                // Non-string values become their ToString text, and null stays null.
                return ((value is String) ? (String)value : value == null ? null : value.ToString());
            }

            if (typeof(Byte[]) == schemaValueType)
            {
                if (value == null)
                {
                    return null;
                }
                else if (value is String)
                {
                    // Strings are read as Base64; any other value must already be a byte array or
                    // the cast throws InvalidCastException.
                    return System.Convert.FromBase64String((String)value);
                }
                else
                {
                    return (Byte[])value;
                }
            }

            if(typeof(Decimal) == schemaValueType)
            {
                // Parse overloads without a format provider use the current culture, so the same
                // text can read differently under different culture settings.
                var clrValue = value is Decimal ? (Decimal)value : Decimal.Parse(value.ToString());
                return (nullable == true) ? clrValue : (Decimal)clrValue;
            }

            if(typeof(Int16) == schemaValueType)
            {
                var clrValue = value is Int16 ? (Int16)value : Int16.Parse(value.ToString());
                return (nullable == true) ? clrValue : (Int16)clrValue;
            }

            if(typeof(Single) == schemaValueType)
            {
                var clrValue = value is Single ? (Single)value : Single.Parse(value.ToString());
                return (nullable == true) ? (Single?)clrValue : (Single)clrValue;
            }

            if(typeof(Boolean) == schemaValueType)
            {
                // Boolean values may arrive inside an enumerable such as a Json array; only its
                // first element is used, read through JToken.Value<Boolean> when it is a token and
                // unboxed otherwise. An empty enumerable falls through to the plain cast below.
                if (value is IEnumerable)
                {
                    foreach (object obj in (value as IEnumerable))
                    {
                        if (obj is JToken)
                        {
                            return nullable ? (Boolean?)((JToken)obj).Value<Boolean>() : ((JToken)obj).Value<Boolean>();
                        }
                        else
                        {
                            return nullable ? (Boolean?)obj : (Boolean)obj;
                        }
                    }
                }

                return nullable ? (Boolean?)value : (Boolean)value;                
            }

            if(typeof(Double) == schemaValueType)
            {
                var clrValue = value is Double ? (Double)value : Double.Parse(value.ToString());
                return (nullable == true) ? (Double?)clrValue : (Double)clrValue;
            }

            if(typeof(Guid) == schemaValueType)
            {
                // Guid requires the value to be a string; other types fail the cast.
                var clrValue = Guid.Parse((String)value);
                return (nullable == true) ? (Guid?)clrValue : (Guid)clrValue;
            }

            if(typeof(Byte) == schemaValueType)
            {
                // No parsing here: the value must already be a boxed Byte, and likewise SByte
                // below.
                return (nullable == true) ? (Byte?)value : (Byte)value;
            }

            if(typeof(Int64) == schemaValueType)
            {
                var clrValue = value is Int64 ? (Int64)value : Int64.Parse(value.ToString());
                return (nullable == true) ? (Int64?)clrValue : (Int64)clrValue;
            }

            if (typeof(SByte) == schemaValueType)
            {
                return (nullable == true) ? (SByte?)value : (SByte)value;
            }

            //Convert to DateTimeOffset,if it is not DateTimeOffset but DateTime, DateTime is converted to DateTimeOffset
            if (typeof(DateTimeOffset) == schemaValueType)
            {
                DateTimeOffset clrValue;
                if (value is DateTime)
                {
                    // The conversion uses the DateTime's Kind: a UTC value gets a zero offset, a
                    // local or unspecified one gets the local offset.
                    clrValue = (DateTimeOffset)((DateTime)(value));
                }
                else if (value is DateTimeOffset)
                {
                    clrValue = (DateTimeOffset)(value);
                }
                else if (!DateTimeOffset.TryParse(value.ToString(), out clrValue))
                {
                    // Reached only when DateTimeOffset.TryParse fails; DateTime.Parse then either
                    // reads the text, converted as above, or throws FormatException.
                    clrValue = (DateTime.Parse(value.ToString()));
                }

                return (nullable == true) ? (DateTimeOffset?)clrValue : (DateTimeOffset)clrValue;
            }

            if (typeof(TimeSpan) == schemaValueType)
            {
                TimeSpan clrValue;
                // TimeSpan.TryParse handles text such as "01:30:00"; otherwise the text is read as
                // an XML duration, where "PT1H30M" gives one hour thirty minutes, and XmlConvert
                // throws FormatException if neither form fits.
                if (TimeSpan.TryParse((String)value, out clrValue))
                {
                    return (nullable == true) ? (TimeSpan?)clrValue : (TimeSpan)clrValue;
                }
                else
                {
                    return System.Xml.XmlConvert.ToTimeSpan((String)value);
                }
            }

            //Convert to TimeOfDay if its schemaValueType
            if (typeof(TimeOfDay) == schemaValueType)
            {
                var clrValue = TimeOfDay.Parse((String)value);
                return (nullable == true) ? (TimeOfDay?)clrValue : (TimeOfDay)clrValue;
            }

            //Convert to Date if its schemaValueType
            if (typeof(Date) == schemaValueType)
            {
                var clrValue = Date.Parse((String)value);
                // A Date schema value leaves as a DateTime through the explicit conversion, which
                // is why array results use the runtime type of their first element.
                return (nullable == true) ? (DateTime?)((DateTime)clrValue) : ((DateTime)clrValue);
            }

            //Convert to DateTime if its schemaValueType. DateTimeOffset is converted to its DateTime.
            if (typeof(DateTime) == schemaValueType)
            {
                DateTime clrValue;
                if (value is DateTime)
                {
                    clrValue = (DateTime)value;
                }
                else if (value is DateTimeOffset)
                {
                    // The DateTimeOffset's DateTime keeps the clock time and drops the offset:
                    // 10:00 at +02:00 becomes 10:00, not 08:00.
                    clrValue = ((DateTimeOffset)value).DateTime;
                }
                else if (!DateTime.TryParse(value.ToString(), out clrValue))
                {
                    // Reached only when DateTime.TryParse fails, so this call throws
                    // FormatException for text it cannot read.
                    clrValue = DateTime.Parse(value.ToString());
                }

                return (nullable == true) ? (DateTime?)clrValue : (DateTime)clrValue;
            }

            // Every schema type without a branch above ends here.
            throw new NotSupportedException();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Cyverex.Graph.Common;
using Microsoft.OData.Edm;

namespace Cyverex.Graph.Client.OData.Schema
{
    /// <summary>
    /// A class which represents a simple abstract annotation value
    /// </summary>
    public abstract class ODataAnnotationValue
    {
        /// <summary>
        /// Gets the object value of the ODataAnnotationValue.
        /// </summary>
        public abstract object Value
        {
            get;
        }

        /// <summary>
        /// Gets the type of the ODataAnnotationValue
        /// </summary>
        public abstract ODataAnnotationValueType Type
        {
            get;
        }
    }

    /// <summary>
    /// Class representing a Null value
    /// </summary>
    public sealed class ODataAnnotationNullValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationNullValue class.
        /// </summary>
        private ODataAnnotationNullValue()
        {
        }

        /// <summary>
        /// Unique Instance of ODataAnnotationNullValue.
        /// </summary>
        public static readonly ODataAnnotationNullValue Instance = new ODataAnnotationNullValue();

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Null;

        /// <inholveDoc/>
        public override object Value => null;
    }

    /// <summary>
    /// Class representing a record value
    /// </summary>
    public sealed class ODataAnnotationRecordValue : ODataAnnotationValue
    {
        /// <summary>
        /// Property names are matched ignoring case, so "Name" and "name" count as one key.
        /// </summary>
        private readonly Dictionary<string, ODataAnnotationRecordValueProperty> _properties = new Dictionary<string, ODataAnnotationRecordValueProperty>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes a new instance of the ODataAnnotationRecordValue class.
        /// </summary>
        public ODataAnnotationRecordValue()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ODataAnnotationRecordValue class.
        /// </summary>
        /// <param name="properties">Properties of this value.</param>
        public ODataAnnotationRecordValue(IEnumerable<ODataAnnotationRecordValueProperty> properties)
        {
            ExceptionHelper.CheckArgumentNotNull(properties, "properties");

            // Dictionary.Add throws on a duplicate name, and with the case-insensitive comparer
            // that includes names that differ only in case. A null property also fails here,
            // because its Name is read.
            foreach (var property in properties)
            {
                _properties.Add(property.Name, property);
            }
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Record;

        /// <inholveDoc/>
        public override object Value => Properties;

        /// <summary>
        /// Gets the properties of this ODataAnnotationValue
        /// </summary>
        public Dictionary<string, ODataAnnotationRecordValueProperty> Properties => _properties;
    }

    /// <summary>
    /// Class representing a collection of annotation values
    /// </summary>
    public sealed class ODataAnnotationCollectionValue : ODataAnnotationValue
    {
        private readonly System.Collections.Generic.List<ODataAnnotationValue> _values = new System.Collections.Generic.List<ODataAnnotationValue>();

        /// <summary>
        /// Initializes a new instance of the ODataAnnotationCollectionValue class.
        /// </summary>
        public ODataAnnotationCollectionValue()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ODataAnnotationCollectionValue class.
        /// </summary>
        /// <param name="values">Values of this collection.</param>
        public ODataAnnotationCollectionValue(System.Collections.Generic.IEnumerable<ODataAnnotationValue> values)
        {
            ExceptionHelper.CheckArgumentNotNull(values, "values");
            // The values are copied into a list owned by this instance, so later changes to the
            // source sequence are not seen.
            _values.AddRange(values);
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Collection;

        /// <inholveDoc/>
        public override object Value => Values;

        /// <summary>
        /// Gets the values in the collection.
        /// </summary>
        public System.Collections.Generic.List<ODataAnnotationValue> Values => _values;
    }

    /// <summary>
    /// Class representing a path value
    /// </summary>
    public sealed class ODataAnnotationPathValue : ODataAnnotationValue
    {
        /// <summary>
        /// This list is never read by this class; Value and Path come from the Path property.
        /// </summary>
        private readonly System.Collections.Generic.List<ODataAnnotationValue> _values = new System.Collections.Generic.List<ODataAnnotationValue>();

        /// <summary>
        /// Initializes a new instance of the ODataAnnotationPathValue class.
        /// </summary>
        public ODataAnnotationPathValue()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ODataAnnotationPathValue class.
        /// </summary>
        /// <param name="path">The path corresponding to this instance.</param>
        public ODataAnnotationPathValue(string path)
        {
            ExceptionHelper.CheckArgumentNotNull(path, "path");

            Path = path;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Path;

        /// <inholveDoc/>
        public override object Value => Path;

        /// <summary>
        /// Gets the path contained in this instance
        /// </summary>
        public string Path
        {
            get;
            internal set;
        }
    }

    /// <summary>
    /// Class representing a record property
    /// </summary>
    public sealed class ODataAnnotationRecordValueProperty
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationRecordValueProperty class.
        /// </summary>
        internal ODataAnnotationRecordValueProperty()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ODataAnnotationRecordValueProperty class.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <param name="value">ODataAnnotationValue of the property.</param>
        public ODataAnnotationRecordValueProperty(string name, ODataAnnotationValue value)
        {
            ExceptionHelper.CheckArgumentNotNull(name, "name");
            ExceptionHelper.CheckArgumentNotNull(value, "value");

            Name = name;
            Value = value;
        }

        /// <summary>
        /// Gets the name of the property
        /// </summary>
        public string Name
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the associated value of the property
        /// </summary>
        public ODataAnnotationValue Value
        {
            get;
            internal set;
        }
    }

    /// <summary>
    /// Class representing a binary value
    /// </summary>
    public sealed class ODataAnnotationBinaryValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationBinaryValue class.
        /// </summary>
        /// <param name="value">binary value.</param>
        public ODataAnnotationBinaryValue(byte[] value)
        {
            ExceptionHelper.CheckArgumentNotNull(value, "value");

            BinaryValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Binary;

        /// <inholveDoc/>
        public override object Value => BinaryValue;

        /// <summary>
        /// Gets the binary value of this instance.
        /// </summary>
        public byte[] BinaryValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing a boolean value
    /// </summary>
    public sealed class ODataAnnotationBoolValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationBoolValue class.
        /// </summary>
        /// <param name="value">Whether this is a positive or negative instance.</param>
        public ODataAnnotationBoolValue(bool value)
        {
            BoolValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Boolean;

        /// <inholveDoc/>
        public override object Value => BoolValue;

        /// <summary>
        /// Gets whether this is a positive or negative instance.
        /// </summary>
        public bool BoolValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing a DateTimeOffset value
    /// </summary>
    public sealed class ODataAnnotationDateTimeValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationDateTimeValue class.
        /// </summary>
        /// <param name="value">Value of the datetime.</param>
        public ODataAnnotationDateTimeValue(DateTimeOffset value)
        {
            DateTimeValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.DateTimeOffset;

        /// <inholveDoc/>
        public override object Value => DateTimeValue;

        /// <summary>
        /// Gets the DateTimeOffset contained in this instance.
        /// </summary>
        public DateTimeOffset DateTimeValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing a decimal value
    /// </summary>
    public sealed class ODataAnnotationDecimalValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationDecimalValue class.
        /// </summary>
        /// <param name="value">Value of the decimal.</param>
        public ODataAnnotationDecimalValue(decimal value)
        {
            DecimalValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Decimal;

        /// <inholveDoc/>
        public override object Value => DecimalValue;

        /// <summary>
        /// Gets the decimal contained in this instance.
        /// </summary>
        public decimal DecimalValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing a double value
    /// </summary>
    public sealed class ODataAnnotationDoubleValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationDoubleValue class.
        /// </summary>
        /// <param name="value">Value of the double.</param>
        public ODataAnnotationDoubleValue(double value)
        {
            DoubleValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Double;

        /// <inholveDoc/>
        public override object Value => DoubleValue;

        /// <summary>
        /// Gets the double contained in this instance.
        /// </summary>
        public double DoubleValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing a GUID value
    /// </summary>
    public sealed class ODataAnnotationGuidValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationGuidValue class.
        /// </summary>
        /// <param name="value">Value of the guid.</param>
        public ODataAnnotationGuidValue(Guid value)
        {
            GuidValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Guid;

        /// <inholveDoc/>
        public override object Value => GuidValue;

        /// <summary>
        /// Gets the GUID contained in this instance.
        /// </summary>
        public Guid GuidValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing an integer value
    /// </summary>
    public sealed class ODataAnnotationIntegerValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationIntegerValue class.
        /// </summary>
        /// <param name="value">Value of the integer.</param>
        public ODataAnnotationIntegerValue(long value)
        {
            IntValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Integer;

        /// <inholveDoc/>
        public override object Value => IntValue;

        /// <summary>
        /// Gets the integer contained in this instance.
        /// </summary>
        public long IntValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing a string value
    /// </summary>
    public sealed class ODataAnnotationStringValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationStringValue class.
        /// </summary>
        /// <param name="value">Value of the string.</param>
        public ODataAnnotationStringValue(string value)
        {
            ExceptionHelper.CheckArgumentNotNull(value, "value");

            StringValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.String;

        /// <inholveDoc/>
        public override object Value => StringValue;

        /// <summary>
        /// Gets the string contained in this instance.
        /// </summary>
        public string StringValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing a time span value
    /// </summary>
    public sealed class ODataAnnotationTimeSpanValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationTimeSpanValue class.
        /// </summary>
        /// <param name="value">Value of the time span.</param>
        public ODataAnnotationTimeSpanValue(TimeSpan value)
        {
            TimeSpanValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Duration;

        /// <inholveDoc/>
        public override object Value => TimeSpanValue;

        /// <summary>
        /// Gets the time span contained in this instance.
        /// </summary>
        public TimeSpan TimeSpanValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing an enum value
    /// </summary>
    public sealed class ODataAnnotationEnumValue : ODataAnnotationValue
    {
        /// <summary>
        /// Members are keyed by name, ignoring case; a duplicate name throws in the constructor.
        /// </summary>
        private readonly Dictionary<string, ODataEnumMember> _values = new Dictionary<string, ODataEnumMember>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes a new instance of the ODataAnnotationEnumValue class.
        /// </summary>
        public ODataAnnotationEnumValue()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ODataAnnotationEnumValue class.
        /// </summary>
        /// <param name="values">Values of this enum instance.</param>
        public ODataAnnotationEnumValue(IEnumerable<ODataEnumMember> values)
        {
            ExceptionHelper.CheckArgumentNotNull(values, "values");
            foreach (var v in values)
            {
                _values.Add(v.Name, v);
            }
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Enum;

        /// <inholveDoc/>
        public override object Value => Members;

        /// <summary>
        /// Gets the property values of this instance.
        /// </summary>
        public Dictionary<string, ODataEnumMember> Members => _values;
    }

    /// <summary>
    /// Class representing a date value
    /// </summary>
    public sealed class ODataAnnotationDateValue : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationDateValue class.
        /// </summary>
        /// <param name="value">Value of the date.</param>
        public ODataAnnotationDateValue(Date value)
        {
            DateValue = value;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.Date;

        /// <inholveDoc/>
        public override object Value => DateValue;

        /// <summary>
        /// Gets the date contained in this instance.
        /// </summary>
        public Date DateValue
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing a property path.
    /// </summary>
    public sealed class ODataAnnotationPropertyPath : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationPropertyPath class.
        /// </summary>
        /// <param name="propertyPath">Value of the property path.</param>
        public ODataAnnotationPropertyPath(string propertyPath)
        {
            // Unlike the path value, a null path is accepted here.
            PropertyPath = propertyPath;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.PropertyPath;

        /// <inholveDoc/>
        public override object Value => PropertyPath;

        /// <summary>
        /// Gets the property path contained in this instance.
        /// </summary>
        public string PropertyPath
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Class representing a navigation property path.
    /// </summary>
    public sealed class ODataAnnotationNavigationPropertyPath : ODataAnnotationValue
    {
        /// <summary>
        /// Initializes a new instance of the ODataAnnotationNavigationPropertyPath class.
        /// </summary>
        /// <param name="propertyPath">Value of the property path.</param>
        public ODataAnnotationNavigationPropertyPath(string propertyPath)
        {
            PropertyPath = propertyPath;
        }

        /// <inholveDoc/>
        public override ODataAnnotationValueType Type => ODataAnnotationValueType.NavigationPropertyPath;

        /// <inholveDoc/>
        public override object Value => PropertyPath;

        /// <summary>
        /// Gets the navigation property path contained in this instance.
        /// </summary>
        public string PropertyPath
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Helper methods for getting the value of an annotation.
    /// </summary>
    public static class ODataAnnotationValueExtensions
    {
        /// <summary>
        /// Gets the value of the record property as the specific type.
        /// </summary>
        /// <param name="recordValue">The record value to extract the value from.</param>
        /// <param name="name">The name of the property to extract from the record.</param>
        /// <typeparam name="T">The expected type of the value.</typeparam>
        /// <returns>The value of the property or the default value of the expected type if the value or
        /// record property couldn't be found.</returns>
        public static T GetProperty<T>(this ODataAnnotationRecordValue recordValue, string name) where T : ODataAnnotationValue
        {
            ExceptionHelper.CheckArgumentNotNull(recordValue, "recordValue");
            ExceptionHelper.CheckArgumentNotNull(name, "name");

            ODataAnnotationRecordValueProperty property;
            if (!recordValue.Properties.TryGetValue(name, out property) ||
                property == null ||
                !(property.Value is T))
            {
                return default(T);
            }

            return (T)property.Value;
        }

        /// <summary>
        /// Gets the value of the record property as the specific enum type.
        /// </summary>
        /// <param name="recordValue">The record value to extract the value from.</param>
        /// <param name="name">The name of the property to extract from the record.</param>
        /// <typeparam name="T">The expected type of the value.</typeparam>
        /// <returns>The value of the property or null if the property wasn't found or couldn't be parsed.</returns>
        public static T? GetEnum<T>(this ODataAnnotationRecordValue recordValue, string name) where T : struct
        {
            ExceptionHelper.CheckArgumentNotNull(recordValue, "recordValue");
            ExceptionHelper.CheckArgumentNotNull(name, "name");

            var enumAnnotationValue = recordValue.GetProperty<ODataAnnotationEnumValue>(name);
            // Only the first member is used, so for a flags value made of several members every
            // member after the first is dropped. Dictionary order is not guaranteed, so which
            // member comes first is not defined.
            var enumValue = enumAnnotationValue?.Members.Values.FirstOrDefault();
            if (enumValue == null)
            {
                return null;
            }

            T result;
            // Parsing is case-sensitive because no ignoreCase flag is given; a name that matches
            // no T member in exact case gives null.
            if (!Enum.TryParse(enumValue.Name, out result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Gets the value of the ODataAnnotationPathValue as a string.
        /// </summary>
        /// <param name="recordValue">The record value to extract the value from.</param>
        /// <param name="name">The name of the property to extract from the record.</param>
        /// <returns>The value of the property of null if the value or record property couldn't be found.</returns>
        public static string GetPropertyPath(this ODataAnnotationRecordValue recordValue, string name)
        {
            ExceptionHelper.CheckArgumentNotNull(recordValue, "recordValue");
            ExceptionHelper.CheckArgumentNotNull(name, "name");

            var propertyValue = recordValue.GetProperty<ODataAnnotationPathValue>(name);
            return (propertyValue == null) ? null : propertyValue.Path;
        }

        /// <summary>
        /// Gets the values of the ODataAnnotationPathValue as strings.
        /// </summary>
        /// <param name="recordValue">The record value to extract the value from.</param>
        /// <param name="name">The name of the property to extract from the record.</param>
        /// <returns>The values of the property of null if the value or record property couldn't be found.</returns>
        public static System.Collections.Generic.List<string> GetCollectionPropertyPath(
            this ODataAnnotationRecordValue recordValue,
            string name)
        {
            ExceptionHelper.CheckArgumentNotNull(recordValue, "recordValue");
            ExceptionHelper.CheckArgumentNotNull(name, "name");

            var propertyValue = recordValue.GetProperty<ODataAnnotationCollectionValue>(name);
            // Collection items that are neither a path nor a property path are dropped instead of
            // failing, so the result can be shorter than the collection.
            return propertyValue == null
                ? null
                : propertyValue.Values
                            .Select(
                                a =>
                                {
                                    if (a is ODataAnnotationPathValue)
                                    {
                                        return ((ODataAnnotationPathValue)a).Path;
                                    }

                                    if (a is ODataAnnotationPropertyPath)
                                    {
                                        return ((ODataAnnotationPropertyPath)a).PropertyPath;
                                    }

                                    return null;
                                })
                            .Where(a => a != null)
                            .ToList();
        }
    }
}

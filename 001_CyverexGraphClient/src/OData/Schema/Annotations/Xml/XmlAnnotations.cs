using System;
using System.IO;
using System.Xml.Serialization;

namespace Cyverex.Graph.Client.OData.Schema.Annotations.Xml
{
    /// <summary>
    /// The custom annotations file (CustomAnnotations.xml): one group of annotations per service endpoint.
    /// </summary>
    [XmlRoot("CustomAnnotations")]
    public sealed class XmlCustomAnnotationCollection
    {
        [XmlElement("Endpoint")]
        public XmlEndpointAnnotations[] AnnotationGroups { get; set; }

        public static XmlCustomAnnotationCollection FromXml(string xml)
        {
            var serializer = new XmlSerializer(typeof(XmlCustomAnnotationCollection));
            using (var reader = new StringReader(xml))
            {
                return (XmlCustomAnnotationCollection)serializer.Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// The annotations that apply to the schema of one endpoint.
    /// </summary>
    public sealed class XmlEndpointAnnotations
    {
        [XmlAttribute("Uri")]
        public string Endpoint { get; set; }

        [XmlElement("Annotations")]
        public XmlAnnotations[] Annotations { get; set; }
    }

    /// <summary>
    /// The annotations of one target: a type ("NS.Type") or one of its properties ("NS.Type/Property").
    /// </summary>
    public sealed class XmlAnnotations
    {
        [XmlAttribute]
        public string Target { get; set; }

        [XmlElement("Binary", typeof(XmlBinaryAnnotation))]
        [XmlElement("Bool", typeof(XmlBooleanAnnotation))]
        [XmlElement("DateTimeOffset", typeof(XmlDateTimeOffsetAnnotation))]
        [XmlElement("Decimal", typeof(XmlDecimalAnnotation))]
        [XmlElement("Float", typeof(XmlDoubleAnnotation))]
        [XmlElement("Guid", typeof(XmlGuidAnnotation))]
        [XmlElement("Int", typeof(XmlIntAnnotation))]
        [XmlElement("String", typeof(XmlStringAnnotation))]
        [XmlElement("Duration", typeof(XmlTimeSpanAnnotation))]
        [XmlElement("Record", typeof(XmlRecordAnnotation))]
        public XmlAnnotation[] Items { get; set; }
    }

    /// <summary>
    /// One annotation: a term and a value of the kind the derived class holds.
    /// </summary>
    public abstract class XmlAnnotation
    {
        [XmlAttribute]
        public string Term { get; set; }
    }

    public sealed class XmlBinaryAnnotation : XmlAnnotation
    {
        [XmlText(DataType = "hexBinary")]
        public byte[] Value { get; set; }
    }

    public sealed class XmlBooleanAnnotation : XmlAnnotation
    {
        [XmlText]
        public bool Value { get; set; }
    }

    public sealed class XmlDateTimeOffsetAnnotation : XmlAnnotation
    {
        [XmlIgnore]
        public DateTimeOffset Value { get; set; }

        [XmlText]
        public string Text
        {
            get => Value.ToString("o");
            set => Value = DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class XmlDecimalAnnotation : XmlAnnotation
    {
        [XmlText]
        public decimal Value { get; set; }
    }

    public sealed class XmlDoubleAnnotation : XmlAnnotation
    {
        [XmlText]
        public double Value { get; set; }
    }

    public sealed class XmlGuidAnnotation : XmlAnnotation
    {
        [XmlText]
        public Guid Value { get; set; }
    }

    public sealed class XmlIntAnnotation : XmlAnnotation
    {
        [XmlText]
        public int Value { get; set; }
    }

    public sealed class XmlStringAnnotation : XmlAnnotation
    {
        [XmlText]
        public string Value { get; set; }
    }

    public sealed class XmlTimeSpanAnnotation : XmlAnnotation
    {
        [XmlIgnore]
        public TimeSpan Value { get; set; }

        [XmlText]
        public string Text
        {
            get => System.Xml.XmlConvert.ToString(Value);
            set => Value = System.Xml.XmlConvert.ToTimeSpan(value);
        }
    }

    /// <summary>
    /// A record annotation: named property values.
    /// </summary>
    public sealed class XmlRecordAnnotation : XmlAnnotation
    {
        [XmlElement("Binary", typeof(XmlBinaryRecordValue))]
        [XmlElement("Bool", typeof(XmlBooleanRecordValue))]
        [XmlElement("DateTimeOffset", typeof(XmlDateTimeOffsetRecordValue))]
        [XmlElement("Decimal", typeof(XmlDecimalRecordValue))]
        [XmlElement("Float", typeof(XmlDoubleRecordValue))]
        [XmlElement("Guid", typeof(XmlGuidRecordValue))]
        [XmlElement("Int", typeof(XmlIntRecordValue))]
        [XmlElement("String", typeof(XmlStringRecordValue))]
        [XmlElement("Duration", typeof(XmlTimeSpanRecordValue))]
        public XmlAnnotationRecordValue[] Records { get; set; }
    }

    /// <summary>
    /// One property of a record annotation; the derived class holds the typed value.
    /// </summary>
    public abstract class XmlAnnotationRecordValue
    {
        [XmlAttribute]
        public string Property { get; set; }
    }

    public sealed class XmlBinaryRecordValue : XmlAnnotationRecordValue, IXmlAnnotationRecordValue<byte[]>
    {
        [XmlText(DataType = "hexBinary")]
        public byte[] Value { get; set; }
    }

    public sealed class XmlBooleanRecordValue : XmlAnnotationRecordValue, IXmlAnnotationRecordValue<bool>
    {
        [XmlText]
        public bool Value { get; set; }
    }

    public sealed class XmlDateTimeOffsetRecordValue : XmlAnnotationRecordValue, IXmlAnnotationRecordValue<DateTimeOffset>
    {
        [XmlIgnore]
        public DateTimeOffset Value { get; set; }

        [XmlText]
        public string Text
        {
            get => Value.ToString("o");
            set => Value = DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class XmlDecimalRecordValue : XmlAnnotationRecordValue, IXmlAnnotationRecordValue<decimal>
    {
        [XmlText]
        public decimal Value { get; set; }
    }

    public sealed class XmlDoubleRecordValue : XmlAnnotationRecordValue, IXmlAnnotationRecordValue<double>
    {
        [XmlText]
        public double Value { get; set; }
    }

    public sealed class XmlGuidRecordValue : XmlAnnotationRecordValue, IXmlAnnotationRecordValue<Guid>
    {
        [XmlText]
        public Guid Value { get; set; }
    }

    public sealed class XmlIntRecordValue : XmlAnnotationRecordValue, IXmlAnnotationRecordValue<int>
    {
        [XmlText]
        public int Value { get; set; }
    }

    public sealed class XmlStringRecordValue : XmlAnnotationRecordValue, IXmlAnnotationRecordValue<string>
    {
        [XmlText]
        public string Value { get; set; }
    }

    public sealed class XmlTimeSpanRecordValue : XmlAnnotationRecordValue, IXmlAnnotationRecordValue<TimeSpan>
    {
        [XmlIgnore]
        public TimeSpan Value { get; set; }

        [XmlText]
        public string Text
        {
            get => System.Xml.XmlConvert.ToString(Value);
            set => Value = System.Xml.XmlConvert.ToTimeSpan(value);
        }
    }
}

/*
 * JSON write converters for DateTime and DateTimeOffset that emit each value as a string through
 * ToStringForZone, using the offset given at construction. Sentinel values therefore become empty
 * strings, and other values are shifted into that zone.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyverex.ServiceManager.Reporting.Extensions;

namespace Cyverex.ServiceManager.Reporting
{
    internal class JsonDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        private readonly TimeSpan zoneOffset;

        /// <summary>
        /// The constructors are internal, so serializer options carrying these converters are built
        /// inside this assembly.
        /// </summary>
        internal JsonDateTimeOffsetConverter(TimeSpan zoneOffset) => this.zoneOffset = zoneOffset;

        public override DateTimeOffset Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) =>
            DateTimeOffset.MinValue;

        /// <summary>
        /// The value is written as a plain JSON string, not an ISO date. With an offset of +02:00,
        /// a time of 10:00 appears as 12:00 in the output.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            DateTimeOffset dateTimeValue,
            JsonSerializerOptions options) =>
            writer.WriteStringValue(dateTimeValue.ToStringForZone(zoneOffset));
    }

    public class JsonDateTimeConverter : JsonConverter<DateTime>
    {
        private readonly TimeSpan zoneOffset;

        internal JsonDateTimeConverter(TimeSpan zoneOffset) => this.zoneOffset = zoneOffset;

        public override DateTime Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) =>
            DateTime.MinValue;

        public override void Write(
            Utf8JsonWriter writer,
            DateTime dateTimeValue,
            JsonSerializerOptions options) =>
            writer.WriteStringValue(dateTimeValue.ToStringForZone(zoneOffset));
    }
}

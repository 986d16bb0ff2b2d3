/*
 * Writes DateTimeOffset values as strings shifted by the offset fixed at construction, and the
 * value's own offset is dropped from the output. Reading returns DateTimeOffset.MinValue whatever
 * the input holds.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyverex.ServiceManager.Graph.Serialization.Extensions;

namespace Cyverex.ServiceManager.Graph.Serialization
{
    public class JsonDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        private readonly TimeSpan zoneOffset;

        public JsonDateTimeOffsetConverter(TimeSpan zoneOffset)
        {
            this.zoneOffset = zoneOffset;
        }

        public override DateTimeOffset Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options
        )
        {
            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// The written text has no offset suffix, so a reader cannot tell which zone the value was
        /// shifted into.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            DateTimeOffset dateTimeValue,
            JsonSerializerOptions options
        ) => writer.WriteStringValue(dateTimeValue.ToStringForZone(zoneOffset));
    }
}

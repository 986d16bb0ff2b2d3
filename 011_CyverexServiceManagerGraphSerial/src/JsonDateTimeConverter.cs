/*
 * Writes DateTime values as strings shifted by the offset fixed at construction, using
 * ToStringForZone. Reading ignores the input token and returns DateTime.MinValue.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyverex.ServiceManager.Graph.Serialization.Extensions;

namespace Cyverex.ServiceManager.Graph.Serialization
{
    public class JsonDateTimeConverter : JsonConverter<DateTime>
    {
        private readonly TimeSpan zoneOffset;

        public JsonDateTimeConverter(TimeSpan zoneOffset)
        {
            this.zoneOffset = zoneOffset;
        }

        public override DateTime Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options
        )
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// DateTime.MinValue and DateTime.MaxValue are written as an empty JSON string, not as
        /// null.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            DateTime dateTimeValue,
            JsonSerializerOptions options
        ) => writer.WriteStringValue(dateTimeValue.ToStringForZone(zoneOffset));
    }
}

/*
 * Newtonsoft.Json converter that reads and writes OData TimeOfDay values, nullable or not, as JSON
 * strings.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Microsoft.OData.Edm;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Provider.Serialization
{
    public class TimeOfDayConverter : JsonConverter
    {
        public TimeOfDayConverter()
        {
        }

        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(TimeOfDay)) || (objectType == typeof(TimeOfDay?));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // Only string tokens are parsed, through TimeOfDayExtension.TryParse; numbers,
            // booleans and JSON null fall through to a null result.
            if (reader.Value is string s)
                return TimeOfDayExtension.TryParse(s);
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            string svalue;
            // Unboxes the value and writes its TimeOfDay.ToString text as a JSON string value.
            var time = (TimeOfDay) value;
            svalue = time.ToString();
            writer.WriteValue(svalue);
        }

        public override bool CanWrite => true;

        public override bool CanRead => true;
    }
}

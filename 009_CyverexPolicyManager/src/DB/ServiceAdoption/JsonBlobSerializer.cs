/*
 * Converts objects to and from JSON text through Json.NET, using two shared settings objects. Both
 * directions pass null through, treat dates as UTC, skip nulls, embed no type names and swallow
 * serializer errors.
 */
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.DB.ServiceAdoption
{
    internal sealed class JsonBlobSerializer
    {
        /// <summary>
        /// A null object returns a null string rather than the JSON literal null.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            if (obj != null)
            {
                return JsonConvert.SerializeObject(obj, SerializeSettings);
            }

            return null;
        }

        /// <summary>
        /// A null string returns default(T) without calling the parser: null for reference types,
        /// zero values for structs.
        /// </summary>
        public static T Deserialize<T>(string value)
        {
            if (value != null)
            {
                return JsonConvert.DeserializeObject<T>(value, DeserializeSettings);
            }

            return default(T);
        }

        /// <summary>
        /// Only reading applies JsonBlobConverter. Marking each error handled makes Json.NET skip
        /// the failing member and go on, so malformed input can yield a partly filled object.
        /// </summary>
        private static readonly JsonSerializerSettings DeserializeSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            Converters = new JsonConverter[]
            {
                new JsonBlobConverter()
            },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Error = ((object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args) =>
            {
                // we don't care about errors in deserializing these
                args.ErrorContext.Handled = true;
            })
        };

        /// <summary>
        /// Writing omits the converter. Ignored reference loops drop the repeated member instead of
        /// failing.
        /// </summary>
        private static readonly JsonSerializerSettings SerializeSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Error = ((object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args) =>
            {
                // we don't care about errors in serializing these
                args.ErrorContext.Handled = true;
            })
        };
    }
}

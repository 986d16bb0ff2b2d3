/*
 * Thin wrappers over Newtonsoft.Json's JsonConvert and JObject, which the request and response
 * types use to serialize request bodies and parse response text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.Graph.Client.Utils
{
    internal static class JsonUtils
    {
        public static T Deserialize<T>(string data)
        {
            return JsonConvert.DeserializeObject<T>(data);
        }

        public static T Deserialize<T>(string data, JsonSerializerSettings settings)
        {
            return JsonConvert.DeserializeObject<T>(data, settings);
        }

        public static string SerializeJson(object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Throws a JsonReaderException when data is not a JSON object.
        /// </summary>
        public static JObject Deserialize(string data)
        {
            return JObject.Parse(data);
        }
    }
}

/*
 * Base for the suspend JSON types. Every derived object serializes with jsontag "json_data" and
 * with jsonType set to T's name, for example "ObjectsPerDomainJson", which
 * CreateSuspendConfigParamFromJson searches for. Both properties are get-only, so reading JSON
 * ignores them.
 */
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public class JsonBaseMarker<T>
    {
        [JsonProperty("jsontag")]
        public string JsonTag
        {
            get { return "json_data"; }
        }

        [JsonProperty("jsonType")]
        public string JsonType
        {
            get { return typeof(T).Name; }
        }

        /// <summary>
        /// Null or blank input returns default(T), which is null for these classes, instead of
        /// throwing.
        /// </summary>
        public static T FromJson(string strInJson)
        {
            if (string.IsNullOrWhiteSpace(strInJson))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(strInJson);
        }
    }
}

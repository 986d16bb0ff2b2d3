/*
 * JSON marker type carrying one stored object plus an expression string, recognized by its
 * jsonType name.
 */
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public class ObjectWithExpressionJson : Common.Suspend.JsonBaseMarker<Suspend.ObjectWithExpressionJson>
    {
        [JsonProperty("expression")]
        public string Expression { get; set; }

        [JsonProperty("object")]
        public ObjectStoreDataJson Object { get; set; }
    }
}

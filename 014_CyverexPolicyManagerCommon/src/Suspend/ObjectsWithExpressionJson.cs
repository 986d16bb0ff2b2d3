/*
 * JSON marker type pairing an expression with a list of stored objects, which CreateFromJson
 * recognizes through its jsonType name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public class ObjectsWithExpressionJson : Common.Suspend.JsonBaseMarker<Suspend.ObjectsWithExpressionJson>
    {
        [JsonProperty("expression")]
        public string Expression { get; set; }

        [JsonProperty("objects")]
        [JsonConverter(typeof(SingleOrArrayWriteConverter<ObjectStoreDataJson>))]
        public List<Common.Suspend.ObjectStoreDataJson> Objects { get; set; }
    }
}

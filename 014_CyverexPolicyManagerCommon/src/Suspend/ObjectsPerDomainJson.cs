/*
 * JSON marker type pairing an expression with a map from domain name to stored object, recognized
 * by its jsonType name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public class ObjectsPerDomainJson : Common.Suspend.JsonBaseMarker<Suspend.ObjectsPerDomainJson>
    {
        [JsonProperty("expression")]
        public string Expression { get; set; }

        [JsonProperty("objectsMap")]
        public Dictionary<string, ObjectStoreDataJson> ObjectsMap { get; set; }
    }
}

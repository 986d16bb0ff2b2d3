/*
 * JSON shapes for a batch of attribute changes: each item names an attribute, an action and a
 * string value, and the container inherits the jsontag and jsonType markers that CreateFromJson
 * looks for.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{

    [Serializable]
    public class ChangeAttributeJson
    {
        [JsonProperty("attribute")]
        public string Attribute { get; set; }
        [JsonProperty("action")]
        public Common.Suspend.ChangeAttributeActionEnum Action { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    [Serializable]
    public class ChangeAttributesObjectJson : Common.Suspend.JsonBaseMarker<ChangeAttributesObjectJson>
    {
        [JsonProperty("attributes")]
        [JsonConverter(typeof(SingleOrArrayWriteConverter<ChangeAttributeJson>))]
        public List<ChangeAttributeJson> Attributes { get; set; }
    }
}

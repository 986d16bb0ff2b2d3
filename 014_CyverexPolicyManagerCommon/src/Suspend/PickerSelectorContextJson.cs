/*
 * JSON context for an object picker: object type, mode, label and tag, all plain strings with no
 * defaults or checks.
 */
using Newtonsoft.Json;
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class PickerSelectorContextJson
    {
        [JsonProperty("objectType")]
        public string ObjectType { get; set; }
        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("tag")]
        public string Tag { get; set; }
        [JsonProperty("label")]
        public string Label { get; set; }
    }
}

/*
 * One changed property as exchanged in JSON: its key, display name and tag, plus its old and new
 * values in both shown and raw form.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common
{
    public class PropChangedJson
    {
        public string Property { get; set; }
        public string PropertyName { get; set; }
        public string Tag { get; set; }

        /// <summary>
        /// Each value list reads a lone string as a one-item list and always writes back as an
        /// array.
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayWriteConverter<string>))]
        public List<string> OldValues { get; set; }

        [JsonConverter(typeof(SingleOrArrayWriteConverter<string>))]
        public List<string> NewValues { get; set; }

        [JsonConverter(typeof(SingleOrArrayWriteConverter<string>))]
        public List<string> OldValuesRaw { get; set; }

        [JsonConverter(typeof(SingleOrArrayWriteConverter<string>))]
        public List<string> NewValuesRaw { get; set; }
    }
}

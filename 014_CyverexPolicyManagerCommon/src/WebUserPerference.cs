using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// A web portal user preference row (for example a web query's columns), by user, type and target.
    /// </summary>
    [DataContract]
    public class WebUserPerference
    {
        [DataMember]
        public long id { get; set; }

        [DataMember]
        public string userId { get; set; }

        [DataMember]
        public string type { get; set; }

        [DataMember]
        public string targetId { get; set; }

        [DataMember]
        public string settings { get; set; }

        [DataMember]
        public string tag { get; set; }

        [DataMember]
        public DateTime LastUpdateTimestamp { get; set; }
    }
}

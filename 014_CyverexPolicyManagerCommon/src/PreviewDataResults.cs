using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Objects a query rule returns in preview, as objects and as JSON.
    /// </summary>
    [DataContract]
    public class PreviewDataResults
    {
        [DataMember]
        public List<PpObj> Data { get; set; }

        [DataMember]
        public int TotalItems { get; set; }

        [DataMember]
        public string JsonData { get; set; }
    }
}

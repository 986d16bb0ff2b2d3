using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// A query node of an extension definition and the query commands it offers.
    /// </summary>
    [Serializable]
    [DataContract]
    public class QueryNodeCommands
    {
        [DataMember]
        public List<PoShCommandRef> AvailableQueryCommands { get; set; }
    }
}

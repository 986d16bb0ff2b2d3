using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Group settings of an extension definition.
    /// </summary>
    [Serializable]
    [DataContract]
    public class GroupSettings
    {
        [DataMember]
        public bool SupportsIncrementalGroupUpdate { get; set; }
    }
}

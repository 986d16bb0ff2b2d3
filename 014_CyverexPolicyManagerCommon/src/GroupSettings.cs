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

        /// <summary>The field an object picker of the extension takes as an object's id, where its command names none.</summary>
        [DataMember]
        public string DefaultIdDefaultField { get; set; }

        /// <summary>The field an object picker of the extension shows as an object's name, where its command names none.</summary>
        [DataMember]
        public string DefaultDisplayNameField { get; set; }
    }
}

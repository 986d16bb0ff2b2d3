using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Per-rule property restrictions of a role: the properties shown read-only, hidden or required.
    /// </summary>
    [Serializable]
    [DataContract]
    public class RulesRestrcitions
    {
        [DataMember]
        public List<string> IsReadOnly { get; set; }

        [DataMember]
        public List<string> IsHidden { get; set; }

        [DataMember]
        public List<string> IsRequired { get; set; }
    }
}

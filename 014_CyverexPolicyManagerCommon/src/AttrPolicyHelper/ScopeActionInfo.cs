using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.AttrPolicyHelper
{
    /// <summary>
    /// What one scope of a role allows: its web queries and actions, the pickers turned off, and the properties
    /// hidden or read-only there.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ScopeActionInfo
    {
        [DataMember]
        public HashSet<Guid> WebQueries { get; set; }

        [DataMember]
        public HashSet<Guid> Actions { get; set; }

        [DataMember]
        public HashSet<Guid> DisabledPickers { get; set; }

        [DataMember]
        public HashSet<string> IsHidden { get; set; }

        [DataMember]
        public HashSet<string> IsReadOnly { get; set; }
    }
}

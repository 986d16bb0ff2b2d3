using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// A virtual attribute defined in the policy manager database.
    /// </summary>
    [DataContract]
    public class VirtualAttribute
    {
        [DataMember]
        public Guid AttributeId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public VaTypeEnum Type { get; set; }

        [DataMember]
        public VaSystemEnum System { get; set; }

        [DataMember]
        public string Tag { get; set; }
    }
}

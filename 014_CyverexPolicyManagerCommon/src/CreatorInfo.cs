using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Who created or last changed an object.
    /// </summary>
    [DataContract]
    public class CreatorInfo
    {
        [DataMember]
        public CreatorIdentityTypeEnum Type { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Tag { get; set; }
    }
}

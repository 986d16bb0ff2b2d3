/*
 * Names one parameter set of a command, marks whether it is the default set, and lists the
 * parameters that belong to it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [DataContract]
    public class CommParamSetInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public List<ComParamInfo> Parameters { get; set; }
    }
}

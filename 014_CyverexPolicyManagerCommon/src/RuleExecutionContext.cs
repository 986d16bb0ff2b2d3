using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// How a rule or group run was asked for: the execution flags and a caller's tag.
    /// </summary>
    [DataContract]
    public class RuleExecutionContext
    {
        [DataMember]
        public ExecutionFlagsEnum Flags { get; set; }

        [DataMember]
        public string Tag { get; set; }
    }
}

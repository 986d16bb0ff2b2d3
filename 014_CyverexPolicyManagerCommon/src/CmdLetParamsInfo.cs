using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// A parameter name and its value as text, as stored in a rule's command.
    /// </summary>
    [DataContract]
    public class CmdLetParamsInfo
    {
        [DataMember]
        public string ParamName { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}

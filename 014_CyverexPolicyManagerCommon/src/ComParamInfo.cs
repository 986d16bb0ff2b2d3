/*
 * Describes one command parameter as a data contract, with its type as text, binding flags,
 * position, help text, aliases and an optional list of allowed values. The companion ValidSetAttr
 * carries that list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [DataContract]
    public class ComParamInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ParameterTypeStr { get; set; }   // Can't get an actual System.Type object for complex types, so convert to string.

        [DataMember]
        public bool IsMandatory { get; set; }

        [DataMember]
        public bool IsDynamic { get; set; }

        /// <summary>
        /// Positional index of the parameter when it is bound by position rather than by name.
        /// </summary>
        [DataMember]
        public int Position { get; set; }

        [DataMember]
        public bool ValueFromPipeline { get; set; }

        [DataMember]
        public bool ValueFromPipelineByPropertyName { get; set; }

        [DataMember]
        public bool ValueFromRemainingArguments { get; set; }

        [DataMember]
        public string HelpMessage { get; set; }

        /// <summary>
        /// Alternative names by which the parameter can be given.
        /// </summary>
        [DataMember]
        public List<string> Aliases { get; set; }

        [DataMember]
        public ValidSetAttr ValidSet { get; set; }
    }

    [DataContract]
    public class ValidSetAttr
    {
        /// <summary>
        /// Tells whether values are matched against ValidValues without regard to case.
        /// </summary>
        [DataMember]
        public bool IgnoreCase { get; set; }

        [DataMember]
        public List<string> ValidValues { get; set; }
    }
}

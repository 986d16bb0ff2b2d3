/*
 * Describes a command as a data contract: its name, numeric command type, module and parameter
 * sets.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [DataContract]
    public class ComInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int CommandType { get; set; }
        // 1: Alias
        // 2: Function
        // 4: Filter
        // 8: Cmdlet
        // 16: ExternalScript
        // 32: Application
        // 64: Script
        // 128: Workflow
        // 256: Configuration
        // 383: All

        [DataMember]
        public string ModuleName { get; set; }

        /// <summary>
        /// Each entry is one parameter set with its own parameter list, described by
        /// CommParamSetInfo.
        /// </summary>
        [DataMember]
        public List<CommParamSetInfo> ParameterSets { get; set; }
    }
}

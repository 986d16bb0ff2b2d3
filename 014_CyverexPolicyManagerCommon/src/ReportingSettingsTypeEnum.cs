/*
 * Location of reporting settings: local or remote SMB.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// The contract name drops the Enum suffix, so the name on the wire differs from the type name.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = WcfNamespaces.Common, Name = "ReportingSettingsType")]
    public enum ReportingSettingsTypeEnum
    {
        [EnumMember]Local,
        [EnumMember]RemoteSmb
    }
}

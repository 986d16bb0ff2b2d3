/*
 * Install state of a PS module: NotInstalled, Installed or FailedInstall; NotInstalled is zero and
 * so the default.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract]
    public enum PSModuleInfoStatusEnum
    {
        [EnumMember]NotInstalled,

        [EnumMember]Installed,

        [EnumMember]FailedInstall
    }
}

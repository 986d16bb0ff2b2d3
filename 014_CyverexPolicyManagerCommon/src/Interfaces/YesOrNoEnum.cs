/*
 * Data contract yes or no choice; Yes is 0, so an unset value reads as Yes.
 */
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Interfaces
{
    [System.Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager", Name = "YesOrNoEnum")]
    public enum YesOrNoEnum
    {
        [EnumMember]
        Yes, [EnumMember]
        No
    }
}

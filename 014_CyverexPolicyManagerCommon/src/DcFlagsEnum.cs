/*
 * Flags set whose only member is None, equal to 0.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Runtime.Serialization;

    [DataContract, System.Flags, System.Serializable]
    public enum DcFlagsEnum
    {
        [EnumMember]
        None = 0,
    }
}

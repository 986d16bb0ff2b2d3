/*
 * Holds the rule-execution options as bit flags. The two options are separate bits, so setting
 * both gives 3, and None (0) sets neither.
 */
namespace Cyverex.PolicyManager.Common
{

    using System.Runtime.Serialization;

    [DataContract, System.Flags, System.Serializable]
    public enum ExecuteRuleFlagsEnum
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Office365Only = 0x1,
        [EnumMember]
        AllowOffice365Limited = 0x2
    }
}

/*
 * Letter rules for a password policy, from allowing any letters to forbidding all of them;
 * AllowAnyAlphaCharacter is 0, so an unset value allows any letter.
 */
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.PasswordPolicy
{
    [System.Serializable()]
    public enum AlphabeticalOptionsEnum
    {
        [EnumMember]
        AllowAnyAlphaCharacter,
        [EnumMember]
        ForceMixedCase,
        [EnumMember]
        LowerNotAllowed,
        [EnumMember]
        UpperNotAllowed,
        [EnumMember]
        DoNotAllowAnyAlphaCharacter
    }
}

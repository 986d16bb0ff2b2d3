/*
 * Declares two flag enums for numeric Active Directory values: the options bits of an NTDS
 * settings object and the sAMAccountType codes.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants
{
    /// <summary>
    ///     nTDsDsaOptions enumeration.
    /// </summary>
    [Flags]
    public enum NtdsaOption
    {
        IS_GC = 1,
    }

    [Flags]
    public enum SamAccountType
    {
        SAM_DOMAIN_OBJECT = 0x0000_0000,
        SAM_GROUP_OBJECT = 0x1000_0000,
        SAM_NON_SECURITY_GROUP_OBJECT = 0x1000_0001,
        SAM_ALIAS_OBJECT = 0x2000_0000,
        SAM_NON_SECURITY_ALIAS_OBJECT = 0x2000_0001,
        SAM_USER_OBJECT = 0x3000_0000,
        /// <summary>
        /// Shares 0x30000000 with SAM_USER_OBJECT, so the two names compare equal.
        /// </summary>
        SAM_NORMAL_USER_ACCOUNT = 0x3000_0000,
        SAM_MACHINE_ACCOUNT = 0x3000_0001,
        SAM_TRUST_ACCOUNT = 0x3000_0002,
        SAM_APP_BASIC_GROUP = 0x4000_0000,
        SAM_APP_QUERY_GROUP = 0x4000_0001,
        SAM_ACCOUNT_TYPE_MAX = 0x7fff_ffff
    }
}

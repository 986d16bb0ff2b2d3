/*
 * Bit flags naming configuration cache sections, with one distinct bit per section so that several
 * sections combine with bitwise OR.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.DBCache {
    [Serializable]
    [Flags]
    public enum ConfigCacheTypeEnum {
        /// <summary>
        /// Zero means no section is set; for example, Rules | Groups equals 3.
        /// </summary>
        [EnumMember]None            =                 0,
        [EnumMember]Rules           =       0b1,
        [EnumMember]Groups          =      0b10,
        [EnumMember]AdminUnits      =     0b100,
        [EnumMember]LicenseProfiles =    0b1000,
        [EnumMember]VirtualAttributes =  0b10000,
        [EnumMember]Services          = 0b100000,
        [EnumMember]Settings        = 0b1000000,
    }
}

/*
 * Declares the configuration flag bits, a byte-sized kind of change operation, and a logging
 * callback type for the Cyverex namespace.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.DBCache {

    /// <summary>
    /// Flags for configuration
    /// </summary>
    [Serializable]
    [Flags]
    public enum Flags {
        /// <summary>
        /// Every member after None is a single distinct bit from 0x1 to 0x20000, so any subset
        /// combines by OR; for example, Rule | Group is 0x18000.
        /// </summary>
        [EnumMember]None = 0,
        [EnumMember]Builtin = 0x1,                  // Builtin (non-removable Admin Unit or Rule)
        [EnumMember]NotShared = 0x2, // (Licensing Wizard) Uses ProgramData instead of sharede folder.
        [EnumMember]ExtensionSettings = 0x4,
        [EnumMember]ExtensionEnabled = 0x8,
        [EnumMember]Roles = 0x10,
        [EnumMember]WebSettings = 0x20,
        [EnumMember]PolicySettings = 0x40,
        [EnumMember]SQLiteStorage = 0x80,
        [EnumMember]AttributePolicy = 0x100,
        [EnumMember]LicenseProfilesGeneral = 0x200,
        [EnumMember]Subscriptions = 0x400,
        [EnumMember]VirtualAttrDef = 0x800,
        [EnumMember]LicenseProfile = 0x1000,
        [EnumMember]VirtualAdminUnit = 0x2000,
        [EnumMember]Service = 0x4000,
        [EnumMember]Rule = 0x8000,
        [EnumMember]Group = 0x10000,
        [EnumMember]PublicAPI = 0x20000,             // WebInterface : Public API
    }


    /// <summary>
    /// Stored as a byte, so values must stay within 0 to 255; Unknown is the zero default.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum OperationType : byte {
        [EnumMember] Unknown = 0,
        [EnumMember] Insert = 1,
        [EnumMember] Update = 2,
        [EnumMember] Delete = 3
    }
}

namespace Cyverex {
    /// <summary>
    /// Callback that takes any object to be logged; the handler decides how to read its type.
    /// </summary>
    public delegate void WriteLogDelegate (object logObject);
}

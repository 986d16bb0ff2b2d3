/*
 * Bit flags that report database check outcomes: creation, configuration, read, create and alter
 * rights, version comparison and replication role.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    [Serializable]
    [DataContract]
    [Flags]
    public enum DbChecksFlagsEnum {
        /// <summary>
        /// No member is zero, so a value with no check set has no name.
        /// </summary>
        [EnumMember]IsDbCreated = 0x1,
        [EnumMember]IsMhDbCreated = 0x2,
        [EnumMember]HasDbReadsRights = 0x4,
        [EnumMember]HasDbCreateRights = 0x8,
        [EnumMember]HasTableCreateRights = 0x10,
        [EnumMember]HasSchemaAlterRights = 0x20,
        /// <summary>
        /// The greater and less version results are separate bits (0x40 and 0x100), so each can be
        /// set or tested on its own.
        /// </summary>
        [EnumMember]IsDbVersionGreater = 0x40,
        [EnumMember]IsDbConfigured = 0x80,
        [EnumMember]IsDbVersionLess = 0x100,
        [EnumMember]IsMhDbConfigured = 0x200,
        [EnumMember]IsReplicationRoleCheck = 0x400,
        /// <summary>
        /// In Entra ID sync environment
        /// distributor user is not a member of db_owner anymore.
        /// </summary>
        [EnumMember]IsReplicationRoleCheckWithoutPublisherOwnership = 0x800,

    }
}

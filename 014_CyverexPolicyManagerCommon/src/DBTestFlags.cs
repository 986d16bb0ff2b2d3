using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Bit flags for database test results, combined with |. Example: DbCreated | DbConfigured =
    /// 0x18. NotSet is implicitly zero.
    /// </summary>
    [Serializable]
    [DataContract]
    [Flags]
    public enum DbTestFlagsEnum {
        [EnumMember]NotSet,
        [EnumMember]CanReadRights = 0x1,
        [EnumMember]CanCreateDb = 0x2,
        [EnumMember]CanCreateTables = 0x4,
        [EnumMember]DbCreated = 0x8,
        [EnumMember]DbConfigured = 0x10,
        [EnumMember]IsPublisher = 0x20,
        [EnumMember]IsSubscriber = 0x40,
        [EnumMember]DbVersionMismatchLower = 0x80,
        [EnumMember]DbVersionMismatchGreater = 0x100,
        [EnumMember]CanAlterSchema = 0x200,
        /// <summary>
        /// The MH bits from 0x400 to 0x8000 mirror the main database checks for the MH database.
        /// </summary>
        [EnumMember]DbMHCreated = 0x400,
        [EnumMember]DbMHConfigured = 0x800,
        [EnumMember]CanMHCreateTables = 0x1000,
        [EnumMember]CanMHAlterSchema = 0x2000,
        [EnumMember]DbMhVersionMismatchLower = 0x4000,
        [EnumMember]DbMhVersionMismatchGreater = 0x8000,
        [EnumMember]IsNonActiveMember = 0x10000, // Publisher or subscriber database is not in active state.
        [EnumMember]OptionalDataAlreadyMigrated = 0x20000, // AA data has been migrated to Administrator database (optional when HADataAccess is null)
        [EnumMember]IsCentralizedPublisherDetached = 0x40000,
        [EnumMember]IsClassicPublisherDetached = 0x80000,
        [EnumMember]IsClassicSubscriber = 0x100000,
        [EnumMember]KeyCanBeImported = 0x200000,
        [EnumMember]EnrySubscriberAliveDetachDbExistsWithRecords = 0x400000,
        [EnumMember]HasPublisherRecord = 0x800000,
        [EnumMember]HasSubscriptionRecord = 0x1000000
    }

    /// <summary>
    /// Each value is a distinct bit, so combinations stay unambiguous. Example: ServerInitPub |
    /// ServerInitSub = 0x18.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum DbTestScenariousFlagsEnum {
        [EnumMember]WizardChangeRole = 0x1,
        [EnumMember]WizardPromoteSub = 0x2,
        [EnumMember]TestConnectionCheck = 0x4,

        /// <summary>
        /// Check server role for HAWizard initialize as publisher
        /// </summary>
        [EnumMember]ServerInitPub = 0x8,

        /// <summary>
        /// Check server role for HAWizard initialize as subscriber
        /// </summary>
        [EnumMember]ServerInitSub = 0x10,

        /// <summary>
        /// Migration operation to configuration db after restore from backup via backup/restore UI.
        /// </summary>
        [EnumMember]ServerMigration = 0x20,
        [EnumMember]CheckBeforeOpEx = 0x40,
        [EnumMember]CheckAfterOpEx = 0x80
    }
}

/*
 * Marks first-run and notice states. The values from FirstInstall (0) to
 * PublisherChangeHistMigrateClear (0x20) are single bits. From ChangeHistoryWarn on, the values
 * count up by one, from 33 to 41 for Advanced. The type has no Flags attribute. FirstInstall is 0,
 * so it is the default value.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Runtime.Serialization;

    [DataContract, System.Serializable]
    public enum FirstRunEnum
    {
        [EnumMember]
        FirstInstall = 0,
        [EnumMember]
        SuggestExportKey = 1,
        [EnumMember]
        TimeSavingKey = 2,
        [EnumMember]
        TrialAccepted = 4,
        [EnumMember]
        FirstInstallSet = 8,
        [EnumMember]
        PublisherChangeHistMigrate = 0x10,
        [EnumMember]
        PublisherChangeHistMigrateClear = 0x20,
        /// <summary>
        /// Starts the sequential range that follows 0x20 (32). A new member in this range should
        /// take 42.
        /// </summary>
        [EnumMember]
        ChangeHistoryWarn = 33,
        [EnumMember]
        Office365First = 34,
        [EnumMember]
        PolicyManager = 35,
        [EnumMember]
        PublisherChangeHistoryWarn = 36,
        [EnumMember]
        SecurityUpdateWarn = 37,
        [EnumMember]
        TimeSavingShowWarn = 38,
        [EnumMember]
        Trial = 39,
        [EnumMember]
        WEBAPI_109_IS_CREATED = 40,
        [EnumMember]
        Advanced = 41,
    }
}

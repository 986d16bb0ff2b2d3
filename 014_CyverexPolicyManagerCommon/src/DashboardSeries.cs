/*
 * Dashboard data series with explicit numbers, so the stored values stay fixed even if members are
 * reordered.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Runtime.Serialization;

    public enum DashboardSeries

    {
        [EnumMember]
        EnabledDisabledADUsers = 1,

        [EnumMember]
        EnabledDisabledAzureUsers = 2,

        [EnumMember]
        EnabledDisabledAzureExternalUsers = 3,

        [EnumMember]
        AzureDeletedUsers = 4,

        [EnumMember]
        MailboxLocation1 = 5,

        [EnumMember]
        MailboxLocation2 = 6,

        /// <summary>
        /// The numbering skips 7 to 9, so converting one of those numbers yields an unnamed enum
        /// value.
        /// </summary>
        [EnumMember]
        ErrorNotifyMarker = 10,

        [EnumMember]
        LicensingCostEstimates_15 = 11,

        [EnumMember]
        LicensingCostEstimates_30 = 12,

        [EnumMember]
        LicensingCostEstimates_60 = 13,

        [EnumMember]
        LicensingCostEstimates_90 = 14,

        [EnumMember]
        LicensingCostEstimates_36500 = 15,

        [EnumMember]
        Counters = 16,

        [EnumMember]
        MailboxLocationsNew=17,




    }
}

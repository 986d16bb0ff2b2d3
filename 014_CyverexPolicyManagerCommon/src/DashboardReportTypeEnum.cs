/*
 * Lists the dashboard report kinds. The values are implicit and count from 0 in declaration order,
 * so DayilyTimeSavings is 0 and AccumulativeData is 5.
 */
namespace Cyverex.PolicyManager.Common
{

    using System.Runtime.Serialization;

    [DataContract, System.Serializable]
    public enum DashboardReportTypeEnum
    {
        [EnumMember]
        DayilyTimeSavings,
        [EnumMember]
        MonthlyTimeSavings,
        [EnumMember]
        TotalTimeSavings,
        [EnumMember]
        Dayily14TimeSavings,
        [EnumMember]
        Weeks,
        [EnumMember]
        AccumulativeData
    }
}

/*
 * Describes which day of a month a monthly schedule fires on: either a fixed day number or a
 * weekday plus its position in the month, with Type choosing between them. The defaults are day 1
 * and position First; WeekDay keeps its default value, Sunday.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PmMonthlyScheduleDays
    {
        [DataMember] [XmlAttribute("type")] public PmMonthDayType Type { get; set; }

        [DataMember] [XmlAttribute("dayNumber")] public int DayNumber { get; set; }

        [DataMember] [XmlAttribute("weekDay")] public DayOfWeek WeekDay { get; set; }

        [DataMember] [XmlAttribute("weekDayInMonth")] public PmMonthWeekNumberEnum WeekDayInMonth { get; set; }

        public PmMonthlyScheduleDays()
        {
            Type = PmMonthDayType.Number;
            DayNumber = 1;
            WeekDayInMonth = PmMonthWeekNumberEnum.First;
        }

        public PmMonthlyScheduleDays(PmMonthlyScheduleDays value)
        {
            Type = value.Type;
            DayNumber = value.DayNumber;
            WeekDay = value.WeekDay;
            WeekDayInMonth = value.WeekDayInMonth;
        }

        /// <summary>
        /// All four fields are compared, including those the current Type does not use. Two rules
        /// that pick the same effective day can therefore still compare unequal.
        /// </summary>
        public static bool IsEqual(PmMonthlyScheduleDays obj1, PmMonthlyScheduleDays obj2)
        {
            return obj1.Type == obj2.Type && obj1.DayNumber == obj2.DayNumber && obj1.WeekDay == obj2.WeekDay && obj1.WeekDayInMonth == obj2.WeekDayInMonth;
        }
    }
}

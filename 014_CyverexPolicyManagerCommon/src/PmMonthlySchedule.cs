/*
 * Pairs a set of months, used as a PmMonthEnum bit mask and defaulting to All, with a day rule for
 * monthly schedules.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PmMonthlySchedule
    {
        [DataMember] [XmlAttribute("monthNumbers")] public PmMonthEnum MonthNumbers { get; set; }

        [DataMember] [XmlElement("Days")] public PmMonthlyScheduleDays Days { get; set; }

        public PmMonthlySchedule()
        {
            Days = new PmMonthlyScheduleDays();
            MonthNumbers = PmMonthEnum.All;
        }

        public PmMonthlySchedule(PmMonthlySchedule value)
        {
            MonthNumbers = value.MonthNumbers;
            // Days is copied into a new object, so the copy does not share its day rule with
            // value.
            Days = new PmMonthlyScheduleDays(value.Days);
        }

        /// <summary>
        /// Compares the months and the day rule. Neither argument nor its Days may be null.
        /// </summary>
        public static bool IsEqual(PmMonthlySchedule obj1, PmMonthlySchedule obj2)
        {
            return obj1.MonthNumbers == obj2.MonthNumbers && PmMonthlyScheduleDays.IsEqual(obj1.Days, obj2.Days);
        }
    }
}

/*
 * Holds the week interval and selected weekdays for a weekly schedule, defaulting to every week on
 * all days, with a copy constructor. FromDayOfWeek maps a DayOfWeek to the matching single
 * PmWeekDayEnum flag, so PmSchedule can test it against WeekDays with a bitwise AND; any value
 * outside the seven days maps to Undefined.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PmWeeklySchedule
    {
        [DataMember]
        [XmlAttribute("everyWeekCount")]
        public int EveryWeeks { get; set; }

        [DataMember]
        [XmlAttribute("weekDays")]
        public PmWeekDayEnum WeekDays { get; set; }

        public PmWeeklySchedule()
        {
            EveryWeeks = 1;
            WeekDays = PmWeekDayEnum.All;
        }

        public PmWeeklySchedule(PmWeeklySchedule value)
        {
            EveryWeeks = value.EveryWeeks;
            WeekDays = value.WeekDays;
        }

        public static PmWeekDayEnum FromDayOfWeek(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday: return PmWeekDayEnum.Monday;
                case DayOfWeek.Tuesday: return PmWeekDayEnum.Tuesday;
                case DayOfWeek.Wednesday: return PmWeekDayEnum.Wednesday;
                case DayOfWeek.Thursday: return PmWeekDayEnum.Thursday;
                case DayOfWeek.Friday: return PmWeekDayEnum.Friday;
                case DayOfWeek.Saturday: return PmWeekDayEnum.Saturday;
                case DayOfWeek.Sunday: return PmWeekDayEnum.Sunday;
                default: return PmWeekDayEnum.Undefined;
            }
        }
    }
}

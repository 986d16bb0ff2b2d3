/*
 * Holds the hour and minute parts of an hourly interval, defaulting to 1 hour 0 minutes, and has a
 * copy constructor. PmSchedule.NextRunTime combines both parts into one TimeSpan and rejects
 * negative parts or both being zero.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PmHourlySchedule
    {
        [DataMember] [XmlAttribute("everyHourCount")] public int EveryHours { get; set; }

        [DataMember] [XmlAttribute("everyMinuteCount")] public int EveryMinutes { get; set; }

        public PmHourlySchedule()
        {
            EveryHours = 1;
            EveryMinutes = 0;
        }

        public PmHourlySchedule(PmHourlySchedule value)
        {
            EveryHours = value.EveryHours;
            EveryMinutes = value.EveryMinutes;
        }
    }
}

/*
 * Holds the day interval for a daily schedule, defaulting to every 1 day; the second constructor
 * copies another instance. PmSchedule.NextRunTime rejects values of zero or less.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PmDailySchedule
    {
        [DataMember] [XmlAttribute("everyDayCount")] public int EveryDays { get; set; }

        public PmDailySchedule()
        {
            EveryDays = 1;
        }

        public PmDailySchedule(PmDailySchedule value)
        {
            EveryDays = value.EveryDays;
        }
    }
}

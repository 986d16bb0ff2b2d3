/*
 * Defines the schedule kinds a job can use: one time, continuous, minutely, hourly, daily and
 * weekly. It also defines two ways to name a day of the month. Each concrete class sets its
 * cyverex.graph.* objectType in its constructor, so each stored object carries its own type name.
 * The abstract schedule and monthDay bases each hold that property with System and Computed marks.
 * Numeric limits use the DataAnnotations Range attribute, whose bounds are inclusive and which
 * only takes effect when a validator checks the object.
 */
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    #region Schedule classes

    /// <summary>
    /// Carries only objectType, which every subclass below sets in its constructor.
    /// </summary>
    public abstract class schedule : GraphObject
    {
        [System()]
        [Computed()]
        public string objectType
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Fires at a single startDateTime. Unlike the start and stop times in the job classes, this
    /// DateTime is non-nullable, so it cannot be stored as null.
    /// </summary>
    public class oneTimeSchedule : schedule
    {
        public oneTimeSchedule()
        {
            this.objectType = "cyverex.graph.oneTimeSchedule";
        }

        [Required]
        public DateTime startDateTime
        {
            get
            {
                return this.GetMember<DateTime>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    public class continuousSchedule : schedule
    {
        public continuousSchedule()
        {
            this.objectType = "cyverex.graph.continuousSchedule";
        }

        /// <summary>
        /// Range is inclusive, so 0 and 3600 pass while 3601 fails validation. No unit is stated in
        /// this class.
        /// </summary>
        [Required]
        [System.ComponentModel.DataAnnotations.Range(0, 3600)]
        public int nextRunDelay
        {
            get
            {
                return this.GetMember<int>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    public class minutelySchedule : schedule
    {
        public minutelySchedule()
        {
            this.objectType = "cyverex.graph.minutelySchedule";
        }

        /// <summary>
        /// The lower bound of 1 rejects 0 and negative values, and the upper bound of int.MaxValue
        /// lets any positive int pass.
        /// </summary>
        [Required]
        [System.ComponentModel.DataAnnotations.Range(1, int.MaxValue)]
        public int period
        {
            get
            {
                return this.GetMember<int>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    public class hourlySchedule : schedule
    {
        public hourlySchedule()
        {
            this.objectType = "cyverex.graph.hourlySchedule";
        }

        [Required]
        [System.ComponentModel.DataAnnotations.Range(1, int.MaxValue)]
        public int period
        {
            get
            {
                return this.GetMember<int>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Has no Range mark, unlike period, so a value such as 75 is not rejected by any attribute
        /// here.
        /// </summary>
        public int minute
        {
            get
            {
                return this.GetMember<int>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    public class dailySchedule : schedule
    {
        public dailySchedule()
        {
            this.objectType = "cyverex.graph.dailySchedule";
        }

        /// <summary>
        /// 1 to 999 inclusive, so 999 passes and 1000 fails validation.
        /// </summary>
        [Required]
        [System.ComponentModel.DataAnnotations.Range(1, 999)]
        public int period
        {
            get
            {
                return this.GetMember<int>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [Required]
        public TimeOfDay startTime
        {
            get
            {
                return this.GetMember<TimeOfDay>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    public class weeklySchedule : schedule
    {
        public weeklySchedule()
        {
            this.objectType = "cyverex.graph.weeklySchedule";
        }

        /// <summary>
        /// Required rejects null, but the DataAnnotations Required check lets an empty array
        /// through, and duplicate days are not checked.
        /// </summary>
        [Required]
        public dayOfWeek[] days
        {
            get
            {
                return this.GetMember<dayOfWeek[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [Required]
        public TimeOfDay startTime
        {
            get
            {
                return this.GetMember<TimeOfDay>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Names a month day by a weekDay together with a monthDayNumber instead of a calendar number.
    /// It is sealed, as fixedMonthDay is, so neither can be subclassed.
    /// </summary>
    public sealed class floatingMonthDay : monthDay
    {
        public floatingMonthDay()
        {
            this.objectType = "cyverex.graph.floatingMonthDay";
        }

        [Required]
        public dayOfWeek weekDay
        {
            get
            {
                return this.GetMember<dayOfWeek>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [Required]
        public monthDayNumber number
        {
            get
            {
                return this.GetMember<monthDayNumber>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    public sealed class fixedMonthDay : monthDay
    {
        public fixedMonthDay()
        {
            this.objectType = "cyverex.graph.fixedMonthDay";
        }

        /// <summary>
        /// 1 to 31 inclusive, whatever the month, so 31 passes validation even for a month with
        /// fewer days.
        /// </summary>
        [Required]
        [System.ComponentModel.DataAnnotations.Range(1, 31)]
        public int day
        {
            get
            {
                return this.GetMember<int>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Like schedule, it only carries the objectType that each subclass sets; it derives from
    /// GraphObject, not from schedule.
    /// </summary>
    public abstract class monthDay : GraphObject
    {
        [System()]
        [Computed()]
        public string objectType
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    #endregion
}

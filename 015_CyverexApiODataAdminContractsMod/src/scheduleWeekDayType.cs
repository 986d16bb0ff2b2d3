using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// Defines on which days of week a task should be executed.
    /// </summary>
    /// <seealso cref="scheduleType"/>
    [Flags]
    public enum scheduleWeekDayType
    {
        /// <summary>undefined (invalid)</summary>
        undefined = 0
        ,
        /// <summary>Monday</summary>
        monday = 0b_0000_0001
        ,
        /// <summary>Tuesday</summary>
        tuesday = 0b_0000_0010
        ,
        /// <summary>Wednesday</summary>
        wednesday = 0b_0000_0100
        ,
        /// <summary>Thursday</summary>
        thursday = 0b_0000_1000
        ,
        /// <summary>Friday</summary>
        friday = 0b_0001_0000
        ,
        /// <summary>Saturday</summary>
        saturday = 0b_0010_0000
        ,
        /// <summary>Sunday</summary>
        sunday = 0b_0100_0000

        ,
        /// <summary>calculated by all weekdays</summary>
        all = 0b_0111_1111
    }

}

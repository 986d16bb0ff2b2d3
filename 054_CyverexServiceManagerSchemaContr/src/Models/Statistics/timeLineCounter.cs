using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents a object type counter
    /// </summary>
    public class timeLineCounter : statisticsCounter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="timeLineCounter"/> class.
        /// </summary>
        public timeLineCounter()
        {
            // The daily buckets carry a zone offset, while the hourly and minutely buckets are
            // plain timeline items.
            objectType = "cyverex.graph.timeLineCounter";
        }

        /// <summary>
        /// Gets or sets the daily counter.
        /// </summary>
        /// <value>
        /// The daily counter.
        /// </value>
        [System]
        [DefaultSet]
        public timeZoneStats[] dailyStats
        {
            // All three lists are system members returned in the default set.
            get { return GetMember<timeZoneStats[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the hourly counter.
        /// </summary>
        /// <value>
        /// The hourly counter.
        /// </value>
        [System]
        [DefaultSet]
        public timeLineStatsItem[] hourlyStats
        {
            // The items are declared as the base timeline item, so derived kinds such as change or
            // alert items can appear here.
            get { return GetMember<timeLineStatsItem[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the minutely counter.
        /// </summary>
        /// <value>
        /// The minutely counter.
        /// </value>
        [System]
        [DefaultSet]
        public timeLineStatsItem[] minutelyStats
        {
            get { return GetMember<timeLineStatsItem[]>(); }
            set { SetMember(value); }
        }
    }
}

using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents time stats
    /// </summary>
    public class timeLineStats : GraphObject
    {
        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public timeLineStatsItem[] items
        {
            // These items may be any timeline item subtype.
            get { return GetMember<timeLineStatsItem[]>(); }
            set { SetMember(value); }
        }
    }

    /// <summary>
    /// Represents time line stats item
    /// </summary>
    public class timeLineStatsItem : GraphObject
    {
        /// <summary>
        /// Gets or sets the period time.
        /// </summary>
        /// <value>
        /// The period time.
        /// </value>
        public DateTime periodTime
        {
            // The period time marks which bucket an item belongs to, and change items use it in
            // equality and hashing.
            get { return GetMember<DateTime>(); }
            set { SetMember((object)value); }
        }
    }
}

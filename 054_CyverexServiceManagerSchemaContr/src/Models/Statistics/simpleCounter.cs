using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents a counter of items per data collection
    /// </summary>
    public class simpleCounter : statisticsCounter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="simpleCounter"/> class.
        /// </summary>
        public simpleCounter()
        {
            // Unlike the license and protected-item counters, this type has no DisabledUpdate
            // attribute and its members are not marked as system members.
            objectType = "cyverex.graph.simpleCounter";
        }

        /// <summary>
        /// Gets or sets the object type counters.
        /// </summary>
        /// <value>
        /// The object type counters.
        /// </value>
        public simpleCounterValue[] dataSet
        {
            // Each value is a count, and its place in the data set is matched with the aggregation
            // keys below.
            get { return GetMember<simpleCounterValue[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the aggregation rule identifiier
        /// </summary>
        /// <value>
        /// The aggregation rule identifiier.
        /// </value>
        public string aggregationRuleId
        {
            // This holds the identifier of the aggregation rule that produced the data set, as a
            // plain string rather than a link.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the collected date time.
        /// </summary>
        /// <value>
        /// The collected date time.
        /// </value>
        public DateTime collectedDateTime
        {
            get { return GetMember<DateTime>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the aggregation keys.
        /// </summary>
        /// <value>
        /// The aggregation keys.
        /// </value>
        public string[] aggregationKeys
        {
            // When false, totals across the flat counters should not be computed or shown for this
            // data set.
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Indicates if totals for each flat counter are meaningfull or applicable
        /// </summary>
        public bool totalsApplicable
        {
            get { return GetMember<bool>(); }
            set { SetMember((object)value); }
        }
    }
}

using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents performance counter
    /// </summary>
    public class performanceCounter : entity
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string name
        {
            // This entity form of the counter adds per-second rates and a nested list of
            // aggregated counters, which the data form does not have.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the type of the counter.
        /// </summary>
        /// <value>
        /// The type of the counter.
        /// </value>
        public performanceCounterType counterType
        {
            // Enum members are boxed before storing; an unset value reads back as the enum's
            // default member.
            get { return GetMember<performanceCounterType>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the classification.
        /// </summary>
        /// <value>
        /// The classification.
        /// </value>
        public performanceCounterClassification classification
        {
            get { return GetMember<performanceCounterClassification>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the total request count.
        /// </summary>
        /// <value>
        /// The total request count.
        /// </value>
        public long totalRequestCount
        {
            // The total request count is stored on its own; nothing here keeps it equal to the sum
            // of the read, create, update, delete and other counts.
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the requests per second.
        /// </summary>
        /// <value>
        /// The requests per second.
        /// </value>
        public double requestsPerSecond
        {
            // The rate is stored as given and is not recomputed from the totals and duration. For
            // example, 1200 requests over a 60 second duration would give 20, but only if the
            // writer sets it so.
            get { return GetMember<double>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the read request count.
        /// </summary>
        /// <value>
        /// The read request count.
        /// </value>
        public long readRequestCount
        {
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the create request count.
        /// </summary>
        /// <value>
        /// The create request count.
        /// </value>
        public long createRequestCount
        {
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the update request count.
        /// </summary>
        /// <value>
        /// The update request count.
        /// </value>
        public long updateRequestCount
        {
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the delete request count.
        /// </summary>
        /// <value>
        /// The delete request count.
        /// </value>
        public long deleteRequestCount
        {
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the other request count.
        /// </summary>
        /// <value>
        /// The other request count.
        /// </value>
        public long otherRequestCount
        {
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the total processing time.
        /// </summary>
        /// <value>
        /// The total processing time.
        /// </value>
        public TimeSpan totalProcessingTime
        {
            // TimeSpan values are boxed; an unset value reads back as TimeSpan.Zero.
            get { return GetMember<TimeSpan>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the duration.
        /// </summary>
        /// <value>
        /// The duration.
        /// </value>
        public TimeSpan duration
        {
            get { return GetMember<TimeSpan>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the total bytes processed.
        /// </summary>
        /// <value>
        /// The total bytes processed.
        /// </value>
        public long totalBytesProcessed
        {
            // Byte and item totals are 64-bit, so large accumulated values do not overflow an int.
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the total items processed.
        /// </summary>
        /// <value>
        /// The total items processed.
        /// </value>
        public long totalItemsProcessed
        {
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the items per second.
        /// </summary>
        /// <value>
        /// The items per second.
        /// </value>
        public double itemsPerSecond
        {
            // Like the request rate, this is stored as given and is not derived from the item
            // total.
            get { return GetMember<double>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the aggregation level.
        /// </summary>
        /// <value>
        /// The aggregation level.
        /// </value>
        public int aggregationLevel
        {
            // An unset level reads back as zero.
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the aggregated counters.
        /// </summary>
        /// <value>
        /// The aggregated counters.
        /// </value>
        public performanceCounter[] aggregatedCounters
        {
            // The aggregated counters use this same type, so a counter can nest further counters
            // to any depth.
            get { return GetMember<performanceCounter[]>(); }
            set { SetMember(value); }
        }
    }
}

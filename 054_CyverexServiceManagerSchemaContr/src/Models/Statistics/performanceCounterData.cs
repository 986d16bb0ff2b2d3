using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents performance counter
    /// </summary>
    public class performanceCounterData : GraphObject
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string name
        {
            // This is the plain graph-object form of the performance counter, with the same
            // request, time and volume fields but no per-second rates.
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
            // The total is stored independently and is not summed from the per-operation counts.
            get { return GetMember<long>(); }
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
            // Request counts are 64-bit and read back as zero when unset.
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
            // Unset TimeSpan members read back as TimeSpan.Zero.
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
            // Byte and item totals are 64-bit values.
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
        /// Returns a String that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The output shows only the counter type and name, so two counters with the same type
            // and name but different values print identically.
            return $"{counterType} - {name}";
        }
    }
}

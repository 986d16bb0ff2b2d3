using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents time line stats item
    /// </summary>
    public class alertTimeLineItem : timeLineStatsItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="alertTimeLineItem"/> class.
        /// </summary>
        public alertTimeLineItem()
        {
            // The object type is set through the helper; each severity count defaults to zero when
            // unset.
            this.SetObjectType("cyverex.graph.alertTimeLineItem");
        }

        /// <summary>
        /// Gets or sets the critical.
        /// </summary>
        /// <value>
        /// The critical.
        /// </value>
        public int critical
        {
            // Each count is boxed as an int, which the ToString sum below relies on.
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the high.
        /// </summary>
        /// <value>
        /// The high.
        /// </value>
        public int high
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the medium.
        /// </summary>
        /// <value>
        /// The medium.
        /// </value>
        public int medium
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the low.
        /// </summary>
        /// <value>
        /// The low.
        /// </value>
        public int low
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        /// <value>
        /// The error.
        /// </value>
        public int error
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the warning.
        /// </summary>
        /// <value>
        /// The warning.
        /// </value>
        public int warning
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the success.
        /// </summary>
        /// <value>
        /// The success.
        /// </value>
        public int success
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the informational.
        /// </summary>
        /// <value>
        /// The informational.
        /// </value>
        public int informational
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the debug.
        /// </summary>
        /// <value>
        /// The debug.
        /// </value>
        public int debug
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Returns a String that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The sum adds every int or long in the property bag, maps other values to zero and
            // works in long. For example, critical 2, high 3 and low 5 give 10. The object type
            // string and the DateTime period add nothing.
            return $"{periodTime}: {Properties.Values.Select(a => a is int i ? i : a is long l ? l : 0L).Sum()}";
        }
    }
}

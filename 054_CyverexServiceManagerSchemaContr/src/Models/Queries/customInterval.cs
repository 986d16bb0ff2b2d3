using System;
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents a query interval of a start and end date and time.
    /// </summary>
    public class customInterval : queryInterval
    {
        /// <summary>
        /// Both bounds are plain DateTime values with no kind or order check here.
        /// </summary>
        public customInterval()
        {
            this.objectType = TypeNames.GetCyverexFullName(nameof(customInterval));
        }
        /// <summary>
        /// Gets or sets the start date and time of the query's interval.
        /// </summary>
        public DateTime startDateTime
        {
            // Nothing here checks that start falls before end, or says whether the times are UTC
            // or local.
            get => this.GetMember<DateTime>(nameof(startDateTime));
            set => this.SetMember(value, nameof(startDateTime));
        }
        /// <summary>
        /// Gets or sets the end date and time of the query's interval.
        /// </summary>
        public DateTime endDateTime
        {
            get => this.GetMember<DateTime>(nameof(endDateTime));
            set => this.SetMember(value, nameof(endDateTime));
        }
    }
}

using System;
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    ///Description: Represents a query interval of the last 30 days (rounded to the midnight of last 30 days).
    [Obsolete()]
    public class lastMonthInterval : queryInterval
    {
        /// <summary>
        /// Kept for existing data; the stored type name depends on the class name through nameof.
        /// </summary>
        public lastMonthInterval()
        {
            this.objectType = TypeNames.GetCyverexFullName(nameof(lastMonthInterval));
        }
    }
}

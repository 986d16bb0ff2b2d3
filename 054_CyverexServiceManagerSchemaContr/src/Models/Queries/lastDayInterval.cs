using System;
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    ///Description: Represents a query interval of the last day.
    [Obsolete()]
    public class lastDayInterval : queryInterval
    {
        /// <summary>
        /// Kept for existing data; the stored type name still has to resolve to this class.
        /// </summary>
        public lastDayInterval()
        {
            // Renaming this obsolete class would break reading queries already saved with it.
            this.objectType = TypeNames.GetCyverexFullName(nameof(lastDayInterval));
        }
    }
}

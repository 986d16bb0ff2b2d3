using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents a query interval of the last hour.
    /// </summary>
    public class lastHourInterval : queryInterval
    {
        public lastHourInterval()
        {
            // The name comes from nameof, so renaming the class changes the stored object type.
            this.objectType = TypeNames.GetCyverexFullName(nameof(lastHourInterval));
        }
    }
}

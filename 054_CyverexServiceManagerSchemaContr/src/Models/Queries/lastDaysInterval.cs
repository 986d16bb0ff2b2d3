using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents a query interval of the last number of days.
    /// </summary>
    public class lastDaysInterval : queryInterval
    {
        /// <summary>
        /// The type name is set after the base constructor has already set the base type name, so
        /// this one wins.
        /// </summary>
        public lastDaysInterval()
        {
            this.objectType = TypeNames.GetCyverexFullName(nameof(lastDaysInterval));
        }
        /// <summary>
        /// Gets or sets the number of days for the query's interval.
        /// </summary>
        public int number
        {
            // An unset value reads back as the int default of zero; no range is checked here.
            get => this.GetMember<int>(nameof(number));
            set => this.SetMember(value, nameof(number));
        }
    }
}

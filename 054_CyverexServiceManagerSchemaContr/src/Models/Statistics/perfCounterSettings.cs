using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents performance counter settings
    /// </summary>
    public class perfCounterSettings : componentSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="perfCounterSettings"/> class.
        /// </summary>
        public perfCounterSettings()
        {
            // The object type goes through the SetObjectType helper here, unlike the counter
            // types, which assign the objectType property directly.
            this.SetObjectType("cyverex.graph.perfCounterSettings");
        }

        /// <summary>
        /// Gets or sets the severity.
        /// </summary>
        /// <value>
        /// The severity.
        /// </value>
        public severity severity
        {
            // Severity is an enum value and is boxed before storing, so an unset value reads back
            // as the enum's default member.
            get { return GetMember<severity>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the collection filter.
        /// </summary>
        /// <value>
        /// The collection filter.
        /// </value>
        public string collectionFilter
        {
            // Both filters are free-form strings, and nothing here parses or validates them.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the diagnostics logging filter.
        /// </summary>
        /// <value>
        /// The diagnostics logging filter.
        /// </value>
        public string diagnosticsLoggingFilter
        {
            // An unset filter reads back as null.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}

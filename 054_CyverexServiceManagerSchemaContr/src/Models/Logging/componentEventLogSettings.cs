using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using EnsureThat;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Logging
{
    /// <summary>
    /// Represents settings for component installed event log. 
    /// </summary>
    public abstract class componentEventLogSettings : GraphObject
    {
        /// <summary>
        /// Abstract base shared by the component event log settings classes.
        /// </summary>
        public componentEventLogSettings() : base()
        {
        }
        /// <summary>
        /// Gets or sets the name of the event log.
        /// </summary>
        public string name
        {
            get => GetMember<string>(nameof(name));
            set => SetMember(value, nameof(name));
        }
        /// <summary>
        /// Gets or sets the physical location of the event log.
        /// </summary>
        public string location
        {
            get => GetMember<string>(nameof(location));
            set => SetMember(value, nameof(location));
        }
        /// <summary>
        /// Gets or sets the maximum size the event log can grow. Specified in Kilobytes.
        /// </summary>
        public long size
        {
            // The value is read back as an int although the property is long, so sizes above the
            // int range cannot round-trip.
            get => GetMember<int>(nameof(size));
            set => SetMember(value, nameof(size));
        }
        /// <summary>
        /// Gets or sets the event log retention settings.
        /// </summary>
        public eventLogRetention retention
        {
            get => GetMember<eventLogRetention>(nameof(retention));
            set => SetMember(value, nameof(retention));
        }
        /// <summary>
        /// Gets or sets value that specifies whether the event log is disabled. A value of true indicates the log is disabled. Otherwise false.
        /// </summary>
        public bool disabled
        {
            // True disables the log, so an unset value leaves the log enabled.
            get => GetMember<bool>(nameof(disabled));
            set => SetMember(value, nameof(disabled));
        }
        /// <summary>
        /// Gets or sets the severity level for events logged to this event log.
        /// </summary>
        public severity level
        {
            get { return GetMember<severity>(nameof(level)); }
            set { SetMember(value, nameof(level)); }
        }
    }
}

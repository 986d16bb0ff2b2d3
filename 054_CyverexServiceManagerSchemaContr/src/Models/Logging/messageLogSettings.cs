using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using EnsureThat;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Logging
{
    /// <summary>
    /// Represents the message log settings.
    /// </summary>
    public class messageLogSettings : componentSettings
    {
        public messageLogSettings()
        {
            this.SetObjectType("cyverex.graph.messageLogSettings");
        }
        /// <summary>
        /// Gets or sets the maximum severity level of messages that should be recorded in the message log.
        /// </summary>
        public severity level {
            // This is a maximum level, while loggingSettings.level is a minimum.
            get => GetMember<severity>(nameof(level));
            set => SetMember(value, nameof(level));
        }
    }
}

using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using EnsureThat;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Logging
{
    /// <summary>
    /// Represents settings related to the service manager's event log settings.
    /// </summary>
    public class eventLogSettings : componentSettings
    {
        public eventLogSettings() : base() 
        {
            this.SetObjectType("cyverex.graph.eventLogSettings");
        }
        /// <summary>
        /// Gets or sets the service event log settings.
        /// </summary>
        public serviceEventLogSettings serviceSettings {
            // Service and agent settings share one type, while change and alert settings each have
            // their own subclass.
            get => GetMember<serviceEventLogSettings>(nameof(serviceSettings));
            set => SetMember(value, nameof(serviceSettings));
        }
        /// <summary>
        /// Gets or sets the agent event log settings.
        /// </summary>
        public serviceEventLogSettings agentSettings {
            get => GetMember<serviceEventLogSettings>(nameof(agentSettings));
            set => SetMember(value, nameof(agentSettings));
        }
        /// <summary>
        /// Gets or sets the change event log settings.
        /// </summary>
        public changeEventLogSettings changeSettings {
            get => GetMember<changeEventLogSettings>(nameof(changeSettings));
            set => SetMember(value, nameof(changeSettings));
        }
        /// <summary>
        /// Gets or sets the alert event log settings.
        /// </summary>
        public alertEventLogSettings alertSettings {
            get => GetMember<alertEventLogSettings>(nameof(alertSettings));
            set => SetMember(value, nameof(alertSettings));
        }
        
    }
}

using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoQoSAdvancedSettings resource type represents the advanced QoS policy settings.
    /// </summary>
    public class gpoQoSAdvancedSettings : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as advanced QoS settings.
        /// </summary>
        public gpoQoSAdvancedSettings()
        {
            this.SetObjectType("microsoft.ad.gpoQoSAdvancedSettings");
        }

        /// <summary>
        /// Gets or sets inboundTCPThroughputLevel.
        /// Represents the throughput level in kilobytes per second
        /// </summary>
        public string inboundTCPThroughputLevel
        {
            // A string, so the kilobytes per second figure is neither parsed nor range checked
            // here.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets applicationsDSCPMarkingRequest.
        /// Represents whether an application or service can request traffic be marked with quality of service (QoS) levels.  Possible values are: Allowed, Ignored, Not configured.
        /// </summary>
        public string applicationsDSCPMarkingRequest
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

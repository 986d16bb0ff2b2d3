using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoQoSPolicy resource type represents the QoS (Quality of Service) policy settings.
    /// </summary>
    public class gpoQoSPolicy : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as a QoS policy; this class derives from the policy setting base rather
        /// than the preference base.
        /// </summary>
        public gpoQoSPolicy()
        {
            this.SetObjectType("microsoft.ad.gpoQoSPolicy");
        }

        /// <summary>
        /// Gets or sets policyVersion.
        /// Represents the version of the policy.
        /// </summary>
        public string policyVersion
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets DSCPValue.
        /// Represents the DSCP value.  Possible values are from 0 through 63.
        /// </summary>
        public string DSCPValue
        {
            // Kept as text, so the 0 to 63 range in the summary is not enforced here; a value such
            // as 64 or a non-number is stored as given.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets throttleRate.
        /// Represents the throttle rate for the policy.
        /// </summary>
        public string throttleRate
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets applicationName.
        /// Represents the name of the application the QoS policy is targeting.
        /// </summary>
        public string applicationName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets resource.
        /// Represents the URL for the policy.
        /// </summary>
        public string resource
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets urlRecursion.
        /// Represents if the URL is recursive or not.  Possible values are: yes, no.
        /// </summary>
        public qosYesNo? urlRecursion
        {
            // Uses its own yes or no enum rather than the preference switch; null means the
            // recursion flag was not set.
            get => this.GetMember<qosYesNo?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets protocol.
        /// Represents the network protocol used to transmit data.  Possible values are: 0 through 255.
        /// </summary>
        public string protocol
        {
            // Stored as text, so values outside 0 to 255 are not rejected by this model.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets localIPAndPrefix.
        /// Represents the IP address of the destination (format: [IP address]/[subnet]). Possible values are: any (all IP addresses), [IP address]/66 (Subnet Mask Integer Representation), [IP address]/[Subnet Mask] (Subnet Mask Dotted Decimal Representation).
        /// </summary>
        public string localIPAndPrefix
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets remoteIPAndPrefix.
        /// Represents the IP address of the source (format: [IP address]/[subnet]). Possible values are: any (all IP addresses), [IP address]/66 (Subnet Mask Integer Representation), [IP address]/[Subnet Mask] (Subnet Mask Dotted Decimal Representation).
        /// </summary>
        public string remoteIPAndPrefix
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets localPort.
        /// Represents the destination port. Possible values are: any (all ports), 0 through 65535 (single port), 0-65535 (range).
        /// </summary>
        public string localPort
        {
            // One string carries all forms: any, a single port such as 443, or a range such as
            // 1000-2000; callers must parse it.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets remotePort.
        /// Represents the source port. Possible values are: any (all ports), 0 through 65535 (single port), 0-65535 (range).
        /// </summary>
        public string remotePort
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoWLanPolicy resource type represents the Windows WLAN settings.
    /// </summary>
    public class gpoWLanPolicy : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as a wireless LAN policy.
        /// </summary>
        public gpoWLanPolicy()
        {
            this.SetObjectType("microsoft.ad.gpoWLanPolicy");
        }

        /// <summary>
        /// Gets or sets description.
        /// Represents the description of the wirless LAN policy
        /// </summary>
        public string description
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets policyType.
        /// Represents the type of wireless policy.  Possible values are: WL_CP_ALLOWEDLIST, WL_CP_DENYLIST, WL_CP_NETWORKXP, WLMDCP.
        /// </summary>
        public wLanPolicyType policyType
        {
            // Non-nullable, unlike the nullable states below, so an unset type reads back as the
            // enum default.
            get => this.GetMember<wLanPolicyType>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets enableAutoConfig.
        /// Represents the ability to manage wireless configuration.  Possible values are: positive (sets wlansvc to DISABLED), negative (sets wlansvc to MANUAL).
        /// </summary>
        public policyState? enableAutoConfig
        {
            // Nullable so that not configured differs from positive or negative; by the summary,
            // those two choose how the wlansvc service starts.
            get => this.GetMember<policyState?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets showDeniedNetwork.
        /// Represents denied network SSIDs.
        /// </summary>
        public policyState? showDeniedNetwork
        {
            get => this.GetMember<policyState?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets enableSoftAP.
        /// Represents the ability to create a wireless network.
        /// </summary>
        public policyState? enableSoftAP
        {
            get => this.GetMember<policyState?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets enableExplicitCreds.
        /// Represents the ability to prompt administrators to enter credentials when the computer is joining a domain.
        /// </summary>
        public policyState? enableExplicitCreds
        {
            get => this.GetMember<policyState?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets blockPeriod.
        /// Represents the duration in minutes that unauthenticated 1x devices are blocked from accessing the network.  Accepts values from 0 through 65535.
        /// </summary>
        public string blockPeriod
        {
            // Text, so the 0 to 65535 minute range in the summary is not enforced; out-of-range or
            // non-numeric text is stored as given.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets allowEveryoneToCreateAllUserProfiles.
        /// Represents the ability for all users to have the ability to create a certificate profile.
        /// </summary>
        public policyState? allowEveryoneToCreateAllUserProfiles
        {
            get => this.GetMember<policyState?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets onlyUseGPProfilesForAllowedNetworks.
        /// Represents the ability for an administrator to only manage connectivity to networks using group policies.
        /// </summary>
        public policyState? onlyUseGPProfilesForAllowedNetworks
        {
            get => this.GetMember<policyState?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets onlyUseGPProfilesForAllowedNetworksSpecified.
        /// </summary>
        public policyState? onlyUseGPProfilesForAllowedNetworksSpecified
        {
            // Kept separately from the flag above; this model links neither value to the other.
            get => this.GetMember<policyState?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets networkFilter.
        /// Represents the reference to the available   XML-based wireless networks that GPSVC downloads
        /// </summary>
        public string networkFilter
        {
            // Held as one opaque string; any XML it holds is not parsed here.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets profileList.
        /// Represents the profileList returned by this policy
        /// </summary>
        public string profileList
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

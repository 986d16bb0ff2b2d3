using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoRootCertificateSettings resource type represents the certificate settings information.
    /// </summary>
    public class gpoRootCertificateSettings : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as root certificate settings.
        /// </summary>
        public gpoRootCertificateSettings()
        {
            this.SetObjectType("microsoft.ad.gpoRootCertificateSettings");
        }

        /// <summary>
        /// Gets or sets allowNewCAs.
        /// </summary>
        public policyState allowNewCAs
        {
            // Non-nullable, so an unset state reads back as the enum default.
            get => this.GetMember<policyState>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets trustThirdPartyCAs.
        /// </summary>
        public policyState trustThirdPartyCAs
        {
            get => this.GetMember<policyState>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets requireUPNNamingConstraints.
        /// </summary>
        public policyState requireUPNNamingConstraints
        {
            get => this.GetMember<policyState>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets registrySettings.
        /// </summary>
        public gpoRegistrySetting[] registrySettings
        {
            // Carries nested registry settings; each keeps its own type tag, so derived
            // certificate entries in the array remain distinguishable.
            get => this.GetMember<gpoRegistrySetting[]>();
            set => this.SetMember(value);
        }
    }
}

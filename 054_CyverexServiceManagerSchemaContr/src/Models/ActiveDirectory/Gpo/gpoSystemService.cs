using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoSystemService resource type represents registry settings of a system service.
    /// </summary>
    public class gpoSystemService : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as a system service setting.
        /// </summary>
        public gpoSystemService()
        {
            this.SetObjectType("microsoft.ad.gpoSystemService");
        }

        /// <summary>
        /// Gets or sets startupMode.
        /// </summary>
        public serviceStartupMode startupMode
        {
            // Non-nullable, so an unset startup mode reads back as the enum default.
            get => this.GetMember<serviceStartupMode>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets securityDescriptor.
        /// </summary>
        public securityDescriptor securityDescriptor
        {
            get => this.GetMember<securityDescriptor>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets sDDL.
        /// </summary>
        public string SDDL
        {
            // Held next to the structured descriptor; the model does not keep the two in step.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets serviceName.
        /// </summary>
        public string serviceName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

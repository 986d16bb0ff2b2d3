using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoSecurityPath resource type represents hard disk and registry security path settings on a Windows platform.
    /// </summary>
    public abstract class gpoSecurityPath : gpoPolicySetting
    {
        /// <summary>
        /// Gets or sets securityDescriptor.
        /// </summary>
        public securityDescriptor securityDescriptor
        {
            // Shared base for file and registry paths; it is abstract and only derived types set a
            // type tag.
            get => this.GetMember<securityDescriptor>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets mode.
        /// </summary>
        public securityType mode
        {
            // Non-nullable, so an unset mode reads back as the enum default.
            get => this.GetMember<securityType>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets sDDL.
        /// </summary>
        public string SDDL
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

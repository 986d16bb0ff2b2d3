using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoSecurityRegistry resource type represents registry security path settings on a Windows platform.
    /// </summary>
    public class gpoSecurityRegistry : gpoSecurityPath
    {
        /// <summary>
        /// Tags instances as a registry security path; only the path member differs from the file
        /// variant.
        /// </summary>
        public gpoSecurityRegistry()
        {
            this.SetObjectType("microsoft.ad.gpoSecurityRegistry");
        }
        /// <summary>
        /// Gets or sets registryPath.
        /// </summary>
        public string registryPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

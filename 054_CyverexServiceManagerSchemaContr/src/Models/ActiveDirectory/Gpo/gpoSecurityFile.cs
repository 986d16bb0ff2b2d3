using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoSecurityFile resource type represents hard disk security path settings on a Windows platform.
    /// </summary>
    public class gpoSecurityFile : gpoSecurityPath
    {
        /// <summary>
        /// Tags instances as a file security path; the path member sits here, not in the base.
        /// </summary>
        public gpoSecurityFile()
        {
            this.SetObjectType("microsoft.ad.gpoSecurityFile");
        }
        /// <summary>
        /// Gets or sets filePath.
        /// </summary>
        public string filePath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

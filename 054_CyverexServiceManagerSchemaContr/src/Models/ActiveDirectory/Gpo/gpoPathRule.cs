using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoPathRule resource type represents the policy settings used for path rules in a software restriction policies.
    /// </summary>
    public class gpoPathRule : gpoSrpRule
    {
        /// <summary>
        /// Tags instances as a path rule; the path is kept as free text.
        /// </summary>
        public gpoPathRule()
        {
            this.SetObjectType("microsoft.ad.gpoPathRule");
        }

        /// <summary>
        /// Gets or sets filePath.
        /// </summary>
        public string filePath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets description.
        /// </summary>
        public string description
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}

using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoHashRule resource type represents the policy settings used for hash rules in a software restriction policies.
    /// </summary>
    public class gpoHashRule : gpoSrpRule
    {
        /// <summary>
        /// Tags instances as a hash rule.
        /// </summary>
        public gpoHashRule()
        {
            this.SetObjectType("microsoft.ad.gpoHashRule");
        }

        /// <summary>
        /// Gets or sets fileDescription.
        /// </summary>
        public string fileDescription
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

        /// <summary>
        /// Gets or sets fileSize.
        /// </summary>
        public long fileSize
        {
            // Non-nullable long, so an unset size reads back as 0, the same as an empty file.
            get => this.GetMember<long>();
            set => this.SetMember(value);
        }
    }
}

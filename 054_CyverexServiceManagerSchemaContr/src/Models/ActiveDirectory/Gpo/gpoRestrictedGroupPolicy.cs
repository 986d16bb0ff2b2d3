using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoRestrictedGroupPolicy resource type represents the settings for local group restrictions.
    /// </summary>
    public class gpoRestrictedGroupPolicy : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as a restricted group policy.
        /// </summary>
        public gpoRestrictedGroupPolicy()
        {
            this.SetObjectType("microsoft.ad.gpoRestrictedGroupPolicy");
        }

        /// <summary>
        /// Gets or sets group.
        /// </summary>
        public securityPrincipal group
        {
            get => this.GetMember<securityPrincipal>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets member.
        /// </summary>
        public securityPrincipal[] member
        {
            // member lists who belongs to the group and memberOf lists the groups it joins; either
            // may be null when unset.
            get => this.GetMember<securityPrincipal[]>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets memberOf.
        /// </summary>
        public securityPrincipal[] memberOf
        {
            get => this.GetMember<securityPrincipal[]>();
            set => this.SetMember(value);
        }
    }
}

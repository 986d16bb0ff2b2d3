using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoUserRightsAssignmentPolicy resource type represents the registry settings used for user rights assignment policies.
    /// </summary>
    public class gpoUserRightsAssignmentPolicy : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as a user rights assignment policy.
        /// </summary>
        public gpoUserRightsAssignmentPolicy()
        {
            this.SetObjectType("microsoft.ad.gpoUserRightsAssignmentPolicy");
        }

        /// <summary>
        /// Gets or sets userRightsAssignmentType.
        /// </summary>
        public userRightsAssignmentType userRightsAssignmentType
        {
            // Non-nullable, so an unset right reads back as the enum default.
            get => this.GetMember<userRightsAssignmentType>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets member.
        /// </summary>
        public securityPrincipal[] member
        {
            get => this.GetMember<securityPrincipal[]>();
            set => this.SetMember(value);
        }
    }
}

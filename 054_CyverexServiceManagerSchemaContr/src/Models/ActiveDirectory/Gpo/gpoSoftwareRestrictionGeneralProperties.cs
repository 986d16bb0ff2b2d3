using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoSoftwareRestrictionGeneralProperties resource type represents the general policy settings for software restriction policies.
    /// </summary>
    public class gpoSoftwareRestrictionGeneralProperties : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as software restriction general properties.
        /// </summary>
        public gpoSoftwareRestrictionGeneralProperties()
        {
            this.SetObjectType("microsoft.ad.gpoSoftwareRestrictionGeneralProperties");
        }
        /// <summary>
        /// Gets or sets applicableBinaries.
        /// </summary>
        public applicableBinaries applicableBinaries
        {
            // These three members are non-nullable, so unset values read back as enum defaults,
            // while the two selectors below stay null when unset.
            get => this.GetMember<applicableBinaries>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets applicableUsers.
        /// </summary>
        public applicableUsers applicableUsers
        {
            get => this.GetMember<applicableUsers>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets certificateRulesEnabled.
        /// </summary>
        public certificateRulesEnabled certificateRulesEnabled
        {
            get => this.GetMember<certificateRulesEnabled>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets executableFiles.
        /// </summary>
        public string[] executableFiles
        {
            // File extensions or names are kept as given, with no deduplication or format check.
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets trustedPublishersPublishSelector.
        /// </summary>
        public trustedPublishersPublishSelector? trustedPublishersPublishSelector
        {
            get => this.GetMember<trustedPublishersPublishSelector?>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets revokeCheck.
        /// </summary>
        public revokeCheck? revokeCheck
        {
            get => this.GetMember<revokeCheck?>();
            set => this.SetMember(value);
        }
        /// <summary>
        /// Gets or sets defaultSecurityLevel.
        /// </summary>
        public securityLevel defaultSecurityLevel
        {
            // Non-nullable, so an unset default level reads back as the first enum value instead
            // of null.
            get => this.GetMember<securityLevel>();
            set => this.SetMember(value);
        }
    }
}

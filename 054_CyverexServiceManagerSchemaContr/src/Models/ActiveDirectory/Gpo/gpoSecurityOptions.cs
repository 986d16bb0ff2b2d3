using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoSecurityOptions resource type represents the security optiosn registry settings to apply.
    /// </summary>
    public class gpoSecurityOptions : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as a security option.
        /// </summary>
        public gpoSecurityOptions()
        {
            this.SetObjectType("microsoft.ad.gpoSecurityOptions");
        }

        /// <summary>
        /// Gets or sets keyName.
        /// </summary>
        public string keyName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets settingBool.
        /// </summary>
        public bool? settingBool
        {
            // Four value members of different types sit side by side; all are nullable or
            // reference types, so unused ones stay null.
            get => this.GetMember<bool?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets settingNumber.
        /// </summary>
        public int? settingNumber
        {
            get => this.GetMember<int?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets settingString.
        /// </summary>
        public string settingString
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets settingStrings.
        /// </summary>
        public string[] settingStrings
        {
            // Used alongside settingString for multi-valued options; the model does not check that
            // only one value member is set.
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }
    }
}

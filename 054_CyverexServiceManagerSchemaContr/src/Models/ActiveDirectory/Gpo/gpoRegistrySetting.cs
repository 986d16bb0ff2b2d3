using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoRegistrySetting resource type represents the registry settings to apply.
    /// </summary>
    public class gpoRegistrySetting : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as a registry setting; derived certificate types replace this tag in
        /// their own constructors.
        /// </summary>
        public gpoRegistrySetting()
        {
            this.SetObjectType("microsoft.ad.gpoRegistrySetting");
        }

        /// <summary>
        /// Gets or sets keyPath.
        /// Represents registry key path. Possible values are: HKLM(HKEY_LOCAL_MACHINE), HKCU(HKEY_CURRENT_USER).
        /// </summary>
        public string keyPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets valueName.
        /// Represents the name of value. (Optional if defining Command).
        /// </summary>
        public string valueName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets regType.
        /// Represents the type of registry data. Possible values are: Binary, DWord, ExpandString, MultiString, QWord, String (Cannot be used if Command is defined).
        /// </summary>
        public regType regType
        {
            // Non-nullable, so an unset member reads back as the enum default rather than null.
            get => this.GetMember<regType>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets command.
        /// Represents the String[] data assigned to Command (which additionally sets ValueName and Type to constant values) as either a single string element or an array of strings. Specify empty to delete the key (cannot be combined with Command).
        /// </summary>
        public string command
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
        /// <inheritdoc/>
        public override string key => string.Join(":", this.keyPath, this.valueName ?? this.command ?? "");
    }
}

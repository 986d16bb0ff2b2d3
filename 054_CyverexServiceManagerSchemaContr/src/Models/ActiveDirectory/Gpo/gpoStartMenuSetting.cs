using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoStartMenuSetting resource type represents the settings for the start menu of Windows 7/8.
    /// </summary>
    public class gpoStartMenuSetting : gpoPreference
    {
        /// <summary>
        /// Tags new instances with the start menu type name; a derived type would have to override
        /// this tag in its own constructor.
        /// </summary>
        public gpoStartMenuSetting()
        {
            this.SetObjectType("microsoft.ad.gpoStartMenuSetting");
        }

        /// <summary>
        /// Gets or sets general.
        /// Represents the general tab settings of the start menu.
        /// </summary>
        public string[] general
        {
            // Each tab is held as a plain string array with no structure imposed; the three tabs
            // are independent and any may be null.
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets advanced.
        /// Represents the advanced tab settings of the start menu.
        /// </summary>
        public string[] advanced
        {
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets classic.
        /// Represents the classic tab settings of the start menu.
        /// </summary>
        public string[] classic
        {
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }
    }
}

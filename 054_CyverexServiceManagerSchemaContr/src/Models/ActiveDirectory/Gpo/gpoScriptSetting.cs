using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoScriptSetting resource type represents the script settings information for Startup, Shutdown, Logon and Logoff policies.
    /// </summary>
    public class gpoScriptSetting : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as a script setting.
        /// </summary>
        public gpoScriptSetting()
        {
            this.SetObjectType("microsoft.ad.gpoScriptSetting");
        }

        /// <summary>
        /// Gets or sets command.
        /// </summary>
        public string command
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets parameters.
        /// </summary>
        public string parameters
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets scriptType.
        /// </summary>
        public scriptType scriptType
        {
            get => this.GetMember<scriptType>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets order.
        /// </summary>
        public int order
        {
            // Non-nullable, so an unset order reads back as 0, the same as an explicit zero.
            get => this.GetMember<int>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets isPowerShell.
        /// </summary>
        public bool isPowerShell
        {
            get => this.GetMember<bool>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets data.
        /// </summary>
        public byte[] data
        {
            // Raw script content as bytes; the array is stored and returned by reference.
            get => this.GetMember<byte[]>();
            set => this.SetMember(value);
        }
    }
}

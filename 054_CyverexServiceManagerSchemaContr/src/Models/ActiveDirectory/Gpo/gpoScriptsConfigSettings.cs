using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoScriptsConfigSettings resource type represents the configuration settings for Scripts.
    /// </summary>
    public class gpoScriptsConfigSettings : gpoPolicySetting
    {
        /// <summary>
        /// Tags instances as scripts configuration settings.
        /// </summary>
        public gpoScriptsConfigSettings()
        {
            this.SetObjectType("microsoft.ad.gpoScriptsConfigSettings");
        }

        /// <summary>
        /// Gets or sets startupPSRunOrder.
        /// </summary>
        public psRunOrder? startupPSRunOrder
        {
            // One nullable run order per script phase; null means that phase's order was not
            // configured, distinct from any enum value.
            get => this.GetMember<psRunOrder?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets shutdownPSRunOrder.
        /// </summary>
        public psRunOrder? shutdownPSRunOrder
        {
            get => this.GetMember<psRunOrder?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets logonPSRunOrder.
        /// </summary>
        public psRunOrder? logonPSRunOrder
        {
            get => this.GetMember<psRunOrder?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets logoffPSRunOrder.
        /// </summary>
        public psRunOrder? logoffPSRunOrder
        {
            get => this.GetMember<psRunOrder?>();
            set => this.SetMember(value);
        }
    }
}

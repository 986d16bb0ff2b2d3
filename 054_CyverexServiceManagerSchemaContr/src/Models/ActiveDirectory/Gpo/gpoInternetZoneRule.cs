using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoInternetZoneRule resource type represents a policy rule for the zone in a software restriction policies.
    /// </summary>
    public class gpoInternetZoneRule : gpoSrpRule
    {
        /// <summary>
        /// Tags instances as an internet zone rule.
        /// </summary>
        public gpoInternetZoneRule()
        {
            this.SetObjectType("microsoft.ad.gpoInternetZoneRule");
        }

        /// <summary>
        /// Gets or sets zone.
        /// </summary>
        public zone zone
        {
            // Non-nullable, so an unset zone reads back as the enum default.
            get => this.GetMember<zone>();
            set => this.SetMember(value);
        }
    }
}

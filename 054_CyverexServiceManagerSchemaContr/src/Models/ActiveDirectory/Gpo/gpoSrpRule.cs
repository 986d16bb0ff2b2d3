using System;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoSrpRule resource type represents the properties for all the policy rules.
    /// </summary>
    public abstract class gpoSrpRule : gpoPolicySetting
    {
        /// <summary>
        /// Gets or sets securityLevel.
        /// </summary>
        public securityLevel securityLevel
        {
            // Base for all software restriction rule kinds; it is abstract and sets no type tag
            // itself.
            get => this.GetMember<securityLevel>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets modificationTime.
        /// </summary>
        public DateTime modificationTime
        {
            // Non-nullable DateTime, so an unset time reads back as DateTime default.
            get => this.GetMember<DateTime>();
            set => this.SetMember(value);
        }
    }
}

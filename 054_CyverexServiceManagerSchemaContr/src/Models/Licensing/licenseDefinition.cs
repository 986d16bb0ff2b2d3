using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using EnsureThat;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Licensing
{
    /// <summary>
    /// A license definition lists products and the tiers that map a license to feature levels.
    /// </summary>
    public class licenseDefinition : directoryObject
    {
        /// <summary>
        /// Not marked required, unlike tiers.
        /// </summary>
        public licenseProduct[] products
        {
            get => this.GetMember<licenseProduct[]>(nameof(products));
            set => this.SetMember(value, nameof(products));
        }
        /// <summary>
        /// Gets or sets the license tiers
        /// In order to support partner scenarios we have added support to map only a license tier to feature level and not the complete license container. 
        /// Current schema has the mapping from Service Manager license to application features which we need to preserve to reduce the cost of updating the license generation mechanism.
        /// </summary>
        [Required]
        public licenseTier[] tiers
        {
            get => this.GetMember<licenseTier[]>(nameof(tiers));
            set => this.SetMember(value, nameof(tiers));
        }
    }
}

/*
 * Describes a licensed product by its identifier and display name, both marked Required and kept
 * through GetMember and SetMember under their own property names. licenseDefinition holds an array
 * of these in its products member.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Licensing
{
    /// <summary>
    /// Represents a license product.
    /// </summary>
    public class licenseProduct : GraphObject
    {
        [Required]
        public string productId
        {
            get => this.GetMember<string>(nameof(productId));
            set => this.SetMember(value, nameof(productId));
        }
        [Required]
        public string displayName
        {
            get => this.GetMember<string>(nameof(displayName));
            set => this.SetMember(value, nameof(displayName));
        }
    }
}

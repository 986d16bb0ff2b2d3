using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Licensing
{
    /// <summary>
    /// Describes a license parameter.
    /// Used to pass additional information to the product. For example, the licensed account ID.
    /// </summary>
    public class licenseParameter : GraphObject
    {
        /// <summary>
        /// A named string value passed on to the product.
        /// </summary>
        [Required]
        [DefaultSet]
        [Computed]
        public string name
        {
            get => this.GetMember<string>(nameof(name));
            set => this.SetMember(value, nameof(name));
        }
        [Required]
        [DefaultSet]
        [Computed]
        public string value
        {
            get => this.GetMember<string>(nameof(value));
            set => this.SetMember(value, nameof(value));
        }
    }
}

using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Licensing
{
    /// <summary>
    /// Describes a license limit.
    /// Used to extend limits that are imposed by the feature data.
    /// In order to support partner scenarios (in a reasonable manner) we need to be able to include an arbitrary number of boolean and numerical limits.
    /// </summary>
    public class licenseLimit : GraphObject
    {
        /// <summary>
        /// Limit values are held as strings, so both boolean and numeric limits use the same field.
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

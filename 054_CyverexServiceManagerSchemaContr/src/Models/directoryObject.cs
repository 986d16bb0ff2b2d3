using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    /// <summary>
    /// Represents an object type that is stored in a directory, such as a user, computer, or container.
    /// </summary>
    public class directoryObject : persistentEntity
    {
        /// <summary>
        /// Required and included in ambiguous-name search.
        /// </summary>
        [Required]
        [DefaultSet]
        [AnrSet]
        public string? name { get => GetMember<string>(); set => SetMember(value); }

        [DefaultSet]
        public string? description { get => GetMember<string>(); set => SetMember(value); }

        /// <summary>
        /// A non-nullable bool, so an unset value reads as false.
        /// </summary>
        [DisplayName("Disabled")]
        public bool disabled { get => GetMember<bool>(); set => SetMember(value); }
    }
}

/*
 * An entity subtype that adds a system string recording the type of the deleted object.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public class deletedEntity : entity
    {
        [Attributes.System]
        [Attributes.DefaultSet]
        [Attributes.DisplayName("Deteled Object Type")]
        public string? nestedType { get => GetMember<string>(); set => SetMember(value); }
    }
}

/*
 * A media object that adds a required system path string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public class fileMediaObject : mediaObject
    {
        [System]
        [Required]
        public string? path { get => GetMember<string>(); set => SetMember(value); }
    }
}

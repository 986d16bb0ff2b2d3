/*
 * A graph object that describes a link by name, object path and link type. Each member is marked
 * system, computed and default-set, and is stored through GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public class collectionSoftLink : GraphObject
    {
        [System]
        [Computed]
        [DefaultSet]
        public string? name { get => GetMember<string>(); set => SetMember(value); }

        [System]
        [Computed]
        [DefaultSet]
        public string? objectPath { get => GetMember<string>(); set => SetMember(value); }

        [System]
        [Computed]
        [DefaultSet]
        public string? linkType { get => GetMember<string>(); set => SetMember(value); }
    }
}

/*
 * Models a location entity with a name and a displayName; only displayName is tagged AnrSet and
 * Computed, and both use the inherited member storage.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    public class azureLocation : entity
    {
        [AnrSet, Computed]
        public string displayName
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        public string name
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
    }
}

/*
 * Describes a file share entity with a name tagged AnrSet, a storage account name and a
 * System-tagged path, each stored through the inherited GetMember and SetMember calls.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    public class azureFileShare : entity
    {
        [AnrSet]
        public string name
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        public string storageAccountName
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        [System]
        public string path
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
    }
}

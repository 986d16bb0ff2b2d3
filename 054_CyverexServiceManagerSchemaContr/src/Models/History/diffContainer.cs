/*
 * Defines a container, with DisableCreation set true, that groups diffRecord entries alongside a
 * System-tagged jobInstanceId string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.History
{
    [DisableCreation(Value = true)]
    public class diffContainer : directoryObject
    {
        public diffRecord[] records
        {
            get => GetMember<diffRecord[]>();
            set => SetMember(value);
        }

        [System]
        public string jobInstanceId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
    }
}
